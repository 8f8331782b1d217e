/*
 * Opens the About window and fills its version label from the running assembly's version number.
 */
using System.Reflection;
using System.Windows;

namespace DalmeVex
{
    /// <summary>
    /// Interaction logic for AppAboutForm1.xaml
    /// </summary>
    public partial class AppAboutForm1 : Window
    {
        public AppAboutForm1()
        {
            InitializeComponent();
            version_label.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
