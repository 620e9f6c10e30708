using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace GSyncTest
{
    static class Program
    {
        static void Main() => Application.Run(new Form1());
    }

    namespace My
    {
        // The Visual Basic My.Application object the form hands to the sync library.
        internal static class MyProject
        {
            internal static WindowsFormsApplicationBase Application { get; } = new WindowsFormsApplicationBase();
        }
    }
}
