/*
 * Shows the app's version on the about page, reading the Version attribute of the App element from
 * the packaged WMAppManifest.xml.
 */
using Microsoft.Phone.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using System.IO;

namespace MyBoy
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();
            // If the App element or its Version attribute is missing, this throws
            // NullReferenceException inside the constructor.
            using (var isf = new FileStream("WMAppManifest.xml", FileMode.Open, FileAccess.Read))
                Version.Text = XElement.Load(isf).Element("App").Attribute("Version").Value;
        }
    }
}
