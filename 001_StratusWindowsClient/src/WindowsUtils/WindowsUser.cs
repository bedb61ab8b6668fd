/*
 * Holds the name and domain of a Windows user and reports sign-in changes through one static event
 * shared by all instances. Setting IsSignedIn raises AvailabilityChanged only when the value
 * actually changes, passing the user as sender.
 */
using System;

namespace Stratus.WindowsClient.WindowsUtils
{
    public class AvailabilityChangedEventArgs : EventArgs
    {
        public AvailabilityChangedEventArgs(bool isAvailable)
        {
            Available = isAvailable;
        }

        public bool Available { private set; get; }
    }

    public class WindowsUser
    {
        public static EventHandler<AvailabilityChangedEventArgs> AvailabilityChanged;

        private bool _signedIn;

        public WindowsUser(string name, string domain)
        {
            Name = name;
            Domain = domain;
        }

        public string Name { private set; get; }
        public string Domain { private set; get; }

        public bool IsSignedIn
        {
            set
            {
                // Example: false to true raises one event with Available true; setting true again
                // raises nothing.
                if (_signedIn == value)
                    return;
                _signedIn = value;
                OnAvailabilityChanged(this, new AvailabilityChangedEventArgs(IsSignedIn));
            }
            get => _signedIn;
        }


        protected void OnAvailabilityChanged(object sender, AvailabilityChangedEventArgs e)
        {
            AvailabilityChanged?.Invoke(this, e);
        }

        public string CreateUserString()
        {
            return CreateUserString(Name, Domain);
        }

        /// <param name="user">user name</param>
        /// <returns>lower case domain\user</returns>
        public static string CreateUserString(string user, string domain)
        {
            return (domain + @"\" + user).ToLower();
        }
    }
}
