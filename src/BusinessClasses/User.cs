/*
 * Plain data holder that pairs a settable user name with a password.
 */
namespace BusinessClasses
{
    public class User
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
