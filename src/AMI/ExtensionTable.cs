/*
 * Keeps one process-wide table of Extension objects keyed by extension number. The static Get, Add
 * and Remove methods each lock that shared table, and Add returns the existing entry for a number
 * instead of adding a second one.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace AMI {
public class ExtensionTable : Hashtable {

	public static ExtensionTable GetTable() {
		lock (m_extensionTable) {
			return m_extensionTable;
		}
	}

	public static Extension Get(long extension) {
		lock (m_extensionTable) {
			return (Extension)m_extensionTable[extension];
		}
	}

	public static Extension Add(long extension) {
		Extension ext = null;

		lock (m_extensionTable) {
			// A missing key reads as null, so a new Extension is created and stored only the first
			// time a number is added.
			if (m_extensionTable[extension] == null) {
				ext = new Extension();
				if (ext != null) {
					ext.extension = extension;
					m_extensionTable.Add(extension, ext);
				}
			}
			else {
				ext = (Extension)m_extensionTable[extension];			
			}
		}
		return ext;
	}

	/// <summary>
	/// Removing a number that is not in the table leaves the table unchanged.
	/// </summary>
	public static void Remove(long exten) {
		lock (m_extensionTable) {
			try {
				((Hashtable)m_extensionTable).Remove(exten);
			}
			catch (ArgumentNullException) {}
		}
	}

	private static ExtensionTable m_extensionTable = new ExtensionTable();
}

}
