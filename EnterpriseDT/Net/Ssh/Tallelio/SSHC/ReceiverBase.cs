using System;
using System.Threading;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
/// <summary>
/// Encapsulates a SSH2 connection channel waiter - including last received result
/// </summary>
abstract class ReceiverBase {
	
	/// <summary>
	/// Called to signal data have been received successfully.
	/// </summary>
	public virtual void SetDone() {
		// "Done" leaves the state at Closed, not Ready.
		state=ReceiverState.Closed;			
		signal.Set();
	}
	/// <summary>
	/// Called to signal an error was received.
	/// </summary>
	/// <param name="reasonText">The reason (if any).</param>
	public virtual void SetError(string reasonText) {
		// Each SetError overload fills only its own field; the other keeps whatever it held
		// before.
		errorMessage=reasonText;
		state=ReceiverState.Error;				
		signal.Set();
	}
	/// <summary>
	/// Called to signal an error was received.
	/// </summary>
	/// <param name="reason">The reason.</param>
	public virtual void SetError(Exception reason) {
		error=reason;
		state=ReceiverState.Error;				
		signal.Set();
	}		
	/// <summary>
	/// Called to signal receiver is ready.
	/// </summary>
	public virtual void SetReady() {
		state=ReceiverState.Ready;
		signal.Set();
	}
	/// <summary>
	/// Gets the ManualResetEvent used to signal a result.
	/// </summary>
	public System.Threading.WaitHandle GetWaitHandle() { 
		return signal;
	}
	/// <summary>
	/// Gets the ReceiverState resulting from a successful receive.
	/// </summary>
	public ReceiverState GetState() {
		return state;
	}
	/// <summary>
	/// Gets the reason for an unsuccessful receive.
	/// </summary>
	public string GetErrorMessage() {
		return errorMessage;
	}
	/// <summary>
	/// Gets the reason for an unsuccessful receive.
	/// </summary>
	public Exception GetError() {
		return error;
	}
	/// <summary>
	/// Blocks the calling thread indefinitely until the SetXXX function is called.<br>
	/// Resets the wait handle, so don't call after SetXXX functions have been called.<br>
	/// could raise ObjectDisposedException if this receiver was closed already
	/// or causes dead-lock if Receiver thread is not running
	/// </summary>
	public void WaitReady() {
		// A ManualResetEvent stays set until reset. Resetting after waking makes the next wait
		// block for a new Set, and a Set that lands between WaitOne and Reset is cleared with it.
		signal.WaitOne();
		signal.Reset();
	}
	/// <summary>
	/// Blocks the calling thread until the timeout elapsed or a SetXXX function is called.<br>
	/// Resets the wait handle, so don't call after SetXXX functions have been called.<br>
	/// could raise ObjectDisposedException if this receiver was closed already
	/// or return false on timeout
	/// </summary>
	/// <param name="timeout">timeout in milliseconds</param>
	public bool WaitReady(int timeout) {
		// The handle is reset even on timeout, when this returns false.
		bool r=signal.WaitOne(timeout,false); 
		signal.Reset();
		return r;
	}
	// ---------------------------------------------- protected
	protected ReceiverBase() {	
		// The event starts unsignalled and state starts at the enum default.
		signal=new ManualResetEvent(false);
	}
	
	protected ManualResetEvent signal;
	protected ReceiverState state;
	protected string errorMessage;
	protected Exception error;
}
}
