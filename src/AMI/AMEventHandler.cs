/*
 * Declares a callback type that receives a caller-supplied object and an AMEvent.
 */
namespace AMI {
public delegate void AMEventHandler(object callbackCB, AMEvent ev);

}
