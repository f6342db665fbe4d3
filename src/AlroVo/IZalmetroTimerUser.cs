namespace AlroVo
{
	/// <summary>
	/// Timer callback contract: implementers supply a read-only LogId and handle
	/// ZalmetroTimerElapsed.
	/// </summary>
	internal interface IZalmetroTimerUser
	{
		string LogId{ get; }

		void ZalmetroTimerElapsed(int callbackArg);
	}
}
