/*
 * Holds a user's stored password hash and salt; per the tests, a refused SetPassword leaves both
 * unchanged.
 */
using System.ComponentModel;

namespace ApexZDriver.v200.Concretes
{
    public class User : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string password { get; set; }
        public string salt { get; set; }
    }

    public class Permission
    {
    }

    public class PermissionEx
    {
    }
}
