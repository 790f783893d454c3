using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DorriTra
{
    internal static class IconHelper
    {
        /// <summary>
        /// Shows the icon of the first path that exists, trying the candidates and then the
        /// resolver, on a background STA thread; a path without an icon leaves the current one.
        /// </summary>
        internal static void RunOnStaThread(WindowHost windowHost, Func<IEnumerable<string>> candidates, Func<string> resolver)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    foreach (string path in candidates())
                    {
                        if (TrySetIcon(windowHost, path))
                        {
                            return;
                        }
                    }

                    TrySetIcon(windowHost, resolver());
                }
                catch
                {
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        private static bool TrySetIcon(WindowHost windowHost, string path)
        {
            if (String.IsNullOrEmpty(path) || File.Exists(path) == false)
            {
                return false;
            }

            using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(path))
            {
                if (icon == null)
                {
                    return false;
                }

                BitmapSource image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions()
                );
                // Frozen, so the window's thread can use the image made on this one.
                image.Freeze();
                windowHost.SetIcon(image);
                return true;
            }
        }
    }
}
