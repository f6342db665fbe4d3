/*
 * Builds a bootloader image for the chosen device type and sends it to the device over a serial
 * port. The image has a header, padded units, a checksum and a trailer. It then waits a bounded
 * time for the port's output buffer to drain. The result is a CommunicationState, and the progress
 * object is told about one uploaded page only when the upload succeeded.
 */
using System;

namespace CableUpdateToolComm
{
    internal class BootloaderComm
    {
        const int nrOfBootloaderBlocks = 42;
        const int nrUnitsInBootloaderBlock = 32;
        const int sizeOfBootloaderUnitFromArray = 3;
        const int sizeOfBootloaderUnitToUpload = 4;
        const int maxTriesBootloader = 30;

        public const int TotalPagesToUpload = 1;

        public System.Exception Exception
        {
            get { return exception; }
        }

        /// <summary>
        /// The flag is checked before writing and during the drain wait, and nothing in this class
        /// clears it, so any later Upload on the same instance returns Cancelled.
        /// </summary>
        public void CancelUpload()
        {
            cancelUpload = true;
        }

        public CommunicationState Upload(System.IO.Ports.SerialPort comPort, CableUpdateDeviceType deviceType, DeviceComm deviceComm)
        {
            CommunicationState commState = CommunicationState.Successfull;
            try
            {
                System.Threading.Thread.Sleep(50);
                if (!cancelUpload)
                {
                    byte[] bytesToUpload = deviceType==CableUpdateDeviceType.Don? Bootloaders.Don: Bootloaders.MaxLeo;
                    // The buffer is 42*32*4 = 5376 unit bytes plus 2 header bytes, 2 checksum
                    // bytes and 10 trailer bytes, 5390 in all.
                    byte[] uploadData = new byte[nrOfBootloaderBlocks * nrUnitsInBootloaderBlock * sizeOfBootloaderUnitToUpload + 10 + 2 + 2];
                    int i = 0; int j = 0;

                    uploadData[j++] = 0xF0;
                    uploadData[j++] = nrOfBootloaderBlocks;
                    // Copies 42*32*3 = 4032 source bytes and widens each 3-byte unit to 4 bytes by
                    // inserting a zero as the third byte, so A B C becomes A B 0 C.
                    while (i < nrOfBootloaderBlocks * nrUnitsInBootloaderBlock * sizeOfBootloaderUnitFromArray)
                    {
                        uploadData[j++] = bytesToUpload[i++];
                        uploadData[j++] = bytesToUpload[i++];
                        uploadData[j++] = 0;
                        uploadData[j++] = bytesToUpload[i++];
                    }
                    // The checksum is taken over the whole source array, and its two bytes are
                    // written second-lowest first.
                    Checksum sum = new Checksum(bytesToUpload);
                    uploadData[j++] = sum.SecondLowestByte;
                    uploadData[j++] = sum.LowestByte;
                    for (int trailerByte = 0; trailerByte < 10; trailerByte++)
                        uploadData[j++] = nrUnitsInBootloaderBlock;

                    comPort.Write(uploadData, 0, uploadData.Length);
                }

                int loops = 0;
                // Because of the pre-increment, the loop sleeps at most 29 times for 10 ms, about
                // 290 ms, before giving up.
                while (!cancelUpload && comPort.BytesToWrite > 0 && (++loops) < maxTriesBootloader)
                {
                    System.Threading.Thread.Sleep(10);
                }
                if (comPort.BytesToWrite > 0)
                    commState = CommunicationState.TimeoutBootloaderError;

                // Cancellation is checked after the timeout, so it overrides a timeout state.
                if (cancelUpload)
                    commState = CommunicationState.Cancelled;

                if (commState == CommunicationState.Successfull)
                    deviceComm.PageUploaded();

            }/*try*/
            catch (Exception e)
            {
                AlroVo.ZalmetroLog.WriteLine(e.ToString());
                // Any exception becomes BootloaderError and is kept so the Exception property can
                // return it.
                commState = CommunicationState.BootloaderError;
                exception = e;
            }/*catch*/
            AlroVo.ZalmetroLog.WriteLine($"returns {commState} exception: {exception}");
            return commState;
        }/*Upload*/
        bool cancelUpload = false;
        Exception exception = null;

    }/*class BootloaderComm*/
}
