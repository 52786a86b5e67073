/*
 * Rewrites file-association launch URIs into a MainPage URI that carries everything after
 * "fileToken=", and returns every other URI unchanged.
 */
using System;
using System.Linq;
using System.Windows.Navigation;

namespace MyBoy
{
    class GBAUriMapper : UriMapperBase
    {
        public override Uri MapUri(Uri uri)
        {
            string uriString = uri.ToString();
            if (uriString.Contains("/FileTypeAssociation"))
            {
                int fileTokenLocation = uriString.IndexOf("fileToken=");
                // The 10 is the length of "fileToken=", so only the value after it is kept.
                string filePath = uriString.Substring(fileTokenLocation + 10);

                return new Uri("/MainPage.xaml?fileToken=" + filePath, UriKind.Relative);
            }
            return uri;
        }
    }
}
