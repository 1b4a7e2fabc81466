/*
 * A Hashtable of action parameters that also holds the action name, which is fixed when the object
 * is constructed.
 */
using System.Collections;
using System.Web;
using Syslog;
namespace AMI
{
    public class AMAction : Hashtable
    {
        private string m_actionName;
        public string actionName
        {
            get { return m_actionName; }
        }

        public AMAction(string name)
        {
            m_actionName = name;
        }
    }
}
