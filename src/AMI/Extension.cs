namespace AMI {
/*
	possible states for device are:
		UNKNOWN        |    Device is valid but channel didn't know state.
		NOT_INUSE      |    Device is valid but is not in use
		BUSY           |    Device is valid but is in use
		INVALID        |    Device is invalid
		UNAVAILABLE    |    Device is unavailable
		RINGING        |    Device is ringing
		ON_HOLD        |    Device is on hold
*/

public class Extension {
	/// <summary>
	/// Status values are powers of two from InUse upward, while Unknown and ExtensionNotFound are
	/// negative sentinels outside that range.
	/// </summary>
	public enum Status {
		Unknown = -2,
		ExtensionNotFound = -1,
		Idle = 0,
		InUse = 1,
		Busy = 2,
		Unavailable = 4,
		Ringing = 8,
		OnHold = 16
	}

	/// <summary>
	/// State is derived by DispatchEvent; it has no setter, so events are the only way to change
	/// it.
	/// </summary>
	public enum State {
		Unknown = 0,
		Idle = 1,
		Ring = 2,
		Ringing = 3,
		Up = 4,
		Unavailable = 5
	}

	public long extension {
		get {
			return m_extension;
		}
		set {
			m_extension = value;
		}
	}

	public string name {
		get {
			return m_name;
		}
		set {
			m_name = value;
		}
	}

	public Status status {
		get {
			return m_status;
		}
		set {
			m_status = value;
		}
	}


	public string ipaddress {
		get {
			return m_ipaddress;
		}
		set {
			m_ipaddress = value;
		}
	}

	public bool IsOK {
		get {
			return m_isOK;
		}
		set {
			m_isOK = value;
		}
	}

	public long peerExtension {
		get {
			return m_peerExtension;
		}
		set {
			m_peerExtension = value;
		}
	}

	public State state { 
		get {
			return m_state;
		}
	}

	private Status m_status = Status.Unknown;
	private State m_state;
	private string	m_name = string.Empty;
	private string	m_ipaddress = string.Empty;
	private bool m_isOK;
	private long m_extension;
	private long m_peerExtension;

	public Extension() {

	}

	// After extension is unavailable, if has an IP address, set the last one with a asterisk
	private void UpdateIPAddressAfterExtensionDown() {
		if (!string.IsNullOrEmpty(ipaddress)) {
			// The leading '*' marks the address as last known; checking it first keeps repeated
			// down events from stacking asterisks.
			if (ipaddress[0] != '*') {
				ipaddress = '*' + ipaddress;
			}
		}
	}

	// Update extension properties based on new event
	public void DispatchEvent(Extension.Status st) {
		switch (st) {
			case Extension.Status.Unavailable:
				m_state = Extension.State.Unavailable;
				UpdateIPAddressAfterExtensionDown();
				break;
			case Extension.Status.Busy:
			case Extension.Status.InUse:
			case Extension.Status.Idle:
				// Busy, InUse and Idle only lift a down or unknown extension to Idle; an ongoing
				// Ring, Ringing or Up state is kept.
				if (m_state == Extension.State.Unavailable || m_state == Extension.State.Unknown) {
					m_state = Extension.State.Idle;
				}
				break;
			case Extension.Status.OnHold:
				m_state = Extension.State.Up;
				break;
			case Extension.Status.Ringing:
				m_state = Extension.State.Ringing;
				break;
			// ExtensionNotFound resets to Unknown rather than Unavailable, but still flags the
			// address.
			case Extension.Status.ExtensionNotFound:
				m_state = Extension.State.Unknown;
				UpdateIPAddressAfterExtensionDown();
				break;
		}
	}

	/// <summary>
	/// Registration and channel events arrive as text; any string not listed leaves the state
	/// unchanged.
	/// </summary>
	public void DispatchEvent(string st) {
		switch (st) {
			case "Unregistered":
			case "UNKNOWN":
				m_state = Extension.State.Unavailable;
				UpdateIPAddressAfterExtensionDown();
				break;
			case "OK":
			case "Registered":
			case "Reachable":
				if (m_state == Extension.State.Unavailable || m_state == Extension.State.Unknown) {
					m_state = Extension.State.Idle;
				}
				break;
			case "Ring":
				m_state = Extension.State.Ring;
				break;
			case "Ringing":
				m_state = Extension.State.Ringing;
				break;
			case "Up":
				m_state = Extension.State.Up;
				break;
			// Hangup always returns to Idle, even from Unavailable.
			case "Hangup":
				m_state = Extension.State.Idle;
				break;
		}
	}

}

}
