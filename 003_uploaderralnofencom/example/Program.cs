/*
 * Uploads a file through a site uploader that is chosen by name at run time, and prints every link
 * it returns. The exit code is 2 for a wrong argument count, 1 when no link comes back, and 0
 * otherwise.
 */
using System;
using System.Linq;

namespace uploader.ralnofen.com.Example
{
    /// <summary>
    /// Example &lt;Site&gt; [user password] &lt;file&gt;: uploads the file with
    /// uploader.ralnofen.com.&lt;Site&gt;WSUploader and prints each link that it returns.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example <Site> [user password] <file>");
                return 2;
            }

            // The name match ignores case, and an unknown site throws instead of returning null.
            Type type = typeof(HipFileWSUploader).Assembly.GetType("uploader.ralnofen.com." + args[0] + "WSUploader", true, true);
            string[] arguments = args.Skip(1).ToArray();
            // Picks the Upload overload that takes one string per remaining argument: one string
            // for the file alone, three with a user and password.
            var upload = type.GetMethod("Upload", arguments.Select(a => typeof(string)).ToArray());
            string[] links = (string[])upload.Invoke(Activator.CreateInstance(type), arguments);

            foreach (string link in links)
            {
                Console.WriteLine(link);
            }

            return links.Length > 0 ? 0 : 1;
        }
    }
}
