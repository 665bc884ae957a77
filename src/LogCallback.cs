/*
 * Declares the delegate that receives each finished log line from Log.
 */
namespace Intel.Tools {
	public delegate void LogCallback(string message);
}
