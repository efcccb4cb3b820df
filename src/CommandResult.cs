namespace RootPaApp
{
	// what each RootPAServiceIfc operation returns; the device library returns the same values
	public enum CommandResult
	{
		ROOTPA_OK = 0,
		ROOTPA_ERROR_LOCK = 1,     // the lock is held by another session, or not held by this one
		ROOTPA_ERROR_NETWORK = 2,  // the Service Enabler could not be reached or had no answer
		ROOTPA_ERROR_INTERNAL = 3  // the device failed the call
	}
}
