using System.Reflection;

namespace PririTra
{
    /// <summary>
    /// Application facts shown to the user; the title is the assembly's name.
    /// </summary>
    public class AppInfo
    {
        public static readonly AppInfo Current = new AppInfo();

        public string Title
        {
            get { return Assembly.GetExecutingAssembly().GetName().Name; }
        }
    }
}
