namespace Syslog {
/// <summary>
/// The level of the message.  Lower values indicate more critical messages.
/// </summary>
public enum Level
{
    /// <summary>
    /// The system is unstable.
    /// </summary>
    Emergency = 0,

    /// <summary>
    /// You should take action immediately.
    /// </summary>
    Alert = 1,

    /// <summary>
    /// There are critical conditions, but you do not need to act as immediately.
    /// </summary>
    Critical = 2,

    /// <summary>
    /// There is an error in the system.  The system will continue to function.
    /// </summary>
    Error = 3,

    /// <summary>
    /// There is a potential problem, but it is not imminent.
    /// </summary>
    Warning = 4,

    /// <summary>
    /// This is not an error condition, but something you may wish to take note of.
    /// </summary>
    Notice = 5,

    /// <summary>
    /// This is information that doesn't need to be acted on.
    /// </summary>
    Information = 6,

    /// <summary>
    /// This is information normally only used when debugging a program.
    /// </summary>
    Debug = 7,
    //Unknow - PENDIENTE
    PENDIENTE = 8,
    //Error transaction - Error en la transaccion
    ErrTrans = 9


	}

}
