// Stand-in for WPF's PresentationCore, which does not run under Mono: only the two types that the
// add-in and the Revit stand-in use. Loaded at run time beside the host and the tests.
using System;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; }

        public override string ToString() => UriSource.ToString();
    }
}
