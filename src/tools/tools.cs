/*
 * Declares Schedule_task, a callback type that takes a single object argument and returns nothing.
 */
using System.Web;
using System.Web.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using Microsoft.Win32;
using System;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using MySql.Data.MySqlClient;
using System.Management;
using System.Security.AccessControl;


namespace tools {
/// <summary>
/// Any method that takes one object and returns void fits this delegate.
/// </summary>
public delegate void Schedule_task (Object arg);

}
