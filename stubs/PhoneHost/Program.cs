// The start: does the phone's part and no more. Launches the app at the manifest's default page, or at the URI
// given (as a pinned tile or a file opened with the app would: /EmulatorPage.xaml?path=...,
// /FileTypeAssociation?fileToken=...), runs until idle, prints what the screen shows, then closes the app.
using System;
using System.IO;
using PhoneStandIn;

static class Program
{
    static int Main(string[] args)
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Phone.Launch(() => new MyBoy.App(), args.Length > 0 ? args[0] : null);
        if (Phone.IsRunning)
        {
            Phone.Print(Phone.Describe());
            Phone.Close();
        }
        return Phone.Crash == null ? 0 : 1;
    }
}
