/*
 * Command-line tool that reads a JSON manifest of Minecraft server builds, embedded as a resource,
 * and can list the server types, print one version's details, open its page in the browser or
 * download its jar. Main dispatches on the first argument. Each handler calls getJson and
 * deserializes the top-level object, whose keys are server types. It then scans that type's array
 * for the entry whose version equals the second argument. Downloads run asynchronously through
 * WebClient, with two event handlers reporting progress and completion while startDownload waits
 * on console input.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace Minecraft_server_downloader
{
    class Program
    {

        /// <summary>
        /// Substituted for the ${filename} placeholder in every usage and error message shown to
        /// the user.
        /// </summary>
        private static string filename = "MCDownloader";
        private static string ERROR_NOT_FOUND_JSON = "!!!ERROR Missing version_manifest.json on Resource Dir!!!!";
        /// <summary>
        /// Built once when the type initializes; static fields initialize in textual order, so
        /// filename above already holds its value here.
        /// </summary>
        private static string ERROR_MISSING_PARRAMS = "!!!ERROR Missing Params use "+ filename + " help or " + filename + " ?!!!!";

        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Unknown commands, "help" and "?" all end in the usage text, as does a call with
                // no arguments at all.
                switch (args[0])
                {
                    case "list":
                        getTypes();
                        break;
                    case "download":
                        download(args);
                        break;
                    case "open":
                        openWeb(args);
                        break;
                    case "info":
                        getMC(args);
                        break;
                    case "help":
                        getHelp();
                        break;
                    case "?":
                        getHelp();
                        break;
                    default:
                        getHelp();
                        break;

                }
            }
            else
            {
                getHelp();
            }
            
        }
        private static void getMC(string[] args)
        {
            // Starts as the not-found message and is overwritten with the version details on a
            // match, so the single WriteLine after the loops prints whichever applies.
            string ERROR_NOT_FOUND = "Not Found Or Missing Version or Type Use: ${filename} list!.".Replace("${filename}",filename);
            string json = getJson();
            // Needs a type and a version: "info spigot 1.18" gives args[1]="spigot" and
            // args[2]="1.18". The manifest is read before this check either way.
            if (args.Length > 2)
            {
                if(json != null)
                {
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                    // Dictionary keys are unique, so at most one key matches args[1]; the inner
                    // break leaves only the version loop, and the outer loop just runs through its
                    // remaining keys.
                    foreach (string key in dict.Keys)
                    {
                        if (key == args[1])
                        {
                            // The type's value, an array of version objects, is round-tripped
                            // through its JSON text into a dynamic token so its fields can be read
                            // by name.
                            dynamic data = JsonConvert.DeserializeObject(dict[args[1]].ToString());
                            foreach (var version in data)
                            {
                                dynamic version_true = JsonConvert.DeserializeObject(version.ToString());
                                if (version_true.version == args[2])
                                {
                                    // Only the first entry whose version equals args[2] is
                                    // reported, because the break follows immediately.
                                    ERROR_NOT_FOUND = ("Version: " + version_true.version.ToString() + "\n"+"Release Date:" + version_true.relase_date.ToString() + "\n"+"Size: " + version_true.size.ToString() + "\n"+"Visit: " + version_true.page_url.ToString() + "\n"+"Download: " + version_true.download_url.ToString()+"\n");
                                    break;
                                }
                            }
                        }
                    }
                    Console.WriteLine(ERROR_NOT_FOUND);
                }
                else
                {
                    Console.WriteLine(ERROR_NOT_FOUND_JSON);
                }
            }
            else
            {
                Console.WriteLine(ERROR_MISSING_PARRAMS);
            }

        }

        private static void openWeb(string[] args)
        {
            // Same lookup as getMC, except a match also launches the entry's page URL before the
            // details are printed.
            string ERROR_NOT_FOUND = "Not Found Or Missing Version or Type Use: ${filename} list!.".Replace("${filename}", filename);
            string json = getJson();
            if (args.Length > 2)
            {
                if(json != null)
                {
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                    foreach (string key in dict.Keys)
                    {
                        if (key == args[1])
                        {
                            dynamic data = JsonConvert.DeserializeObject(dict[args[1]].ToString());
                            foreach (var version in data)
                            {
                                dynamic version_true = JsonConvert.DeserializeObject(version.ToString());
                                if (version_true.version == args[2])
                                {
                                    ERROR_NOT_FOUND = ("Version: " + version_true.version.ToString() + "\n"+"Release Date:" + version_true.relase_date.ToString() + "\n"+"Size: " + version_true.size.ToString() + "\n"+"Visit: " + version_true.page_url.ToString() + "\n"+"Download: " + version_true.download_url.ToString() + "\n");
                                    // Through the shell, a URL goes to the system's default
                                    // handler, normally the web browser.
                                    Process.Start(new ProcessStartInfo(version_true.page_url.ToString()) { UseShellExecute = true });
                                    // The line after the loops prints the found details.
                                    break;
                                }
                            }
                        }
                    }
                    Console.WriteLine(ERROR_NOT_FOUND);
                }
                else
                {
                    Console.WriteLine(ERROR_NOT_FOUND_JSON);
                }
            }
            else
            {
                Console.WriteLine(ERROR_MISSING_PARRAMS);
            }

        }

            private static void download(string[] args)
        {
            // Tracked separately because a successful download prints its own output, so the
            // not-found text appears only when no entry matched.
            bool versionNotFound = true;
            string ERROR_NOT_FOUND = "Not Found Or Missing Version or Type Use: ${filename} list!.".Replace("${filename}",filename);
            string directory = "";
            string json = getJson();
            if (args.Length > 2)
            {
                if(json != null)
                {
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                    foreach (string key in dict.Keys)
                    {
                        if (key == args[1])
                        {
                            dynamic data = JsonConvert.DeserializeObject(dict[args[1]].ToString());
                            foreach (var version in data)
                            {
                                dynamic version_true = JsonConvert.DeserializeObject(version.ToString());
                                if (version_true.version == args[2])
                                {
                                    if(args.Length > 3)
                                    {
                                        directory = args[3];
                                    }
                                    versionNotFound = false;
                                    // Returns only after startDownload's console wait ends, so the
                                    // loops resume once the user presses Enter.
                                    startDownload(version_true.download_url.ToString(), directory);
                                    break;
                                }
                            }
                        }
                    }


                    if (versionNotFound)
                    {
                        Console.WriteLine(ERROR_NOT_FOUND);
                    }
                }
                else
                {
                    Console.WriteLine(ERROR_NOT_FOUND_JSON);
                }
            }
            else
            {
                Console.WriteLine(ERROR_MISSING_PARRAMS);
            }
        }
        
        private static void startDownload(string url,string dir)
        {
            // An empty dir means the relative "server.jar", resolved against the process's current
            // directory; otherwise the folder is made absolute and "server.jar" is appended.
            if (dir != "")
            {
                Console.WriteLine("Saving on: " + Path.Combine(Path.GetFullPath(dir), "server.jar"));
            }
            else
            {
                Console.WriteLine("Saving on: " + "server.jar");

            }
            var uri = new Uri(url);
            using (WebClient client = new WebClient())
            {
                client.Credentials = CredentialCache.DefaultCredentials;
                // Handlers are attached before the transfer starts so that no early progress or
                // completion event is missed.
                client.DownloadProgressChanged += OnDownloadProgressChanged;
                client.DownloadFileCompleted += OnDownloadComplete;

                if (dir != "")
                {
                    client.DownloadFileAsync(uri, Path.Combine(Path.GetFullPath(dir), "server.jar"));
                }
                else
                {
                    client.DownloadFileAsync(uri, "server.jar");

                }

                // DownloadFileAsync returns at once; waiting here for Enter keeps the process and
                // the client alive so the handlers can print, and leaving the using block disposes
                // the client.
                Console.ReadLine();
            }
        }

        private static void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Returning to column 0 of the current line makes each progress update overwrite the
            // previous one instead of scrolling the console.
            Console.SetCursorPosition(0, Console.CursorTop);
            // When the server sends no content length, TotalBytesToReceive is -1 and the
            // percentage stays at 0.
            Console.Write("Downloaded: " + e.BytesReceived + "/" + e.TotalBytesToReceive + " bytes. " + e.ProgressPercentage + "% complete");
        }

        private static void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            // Runs on completion, cancellation or failure alike; a failed transfer prints its
            // error instead of "Saved!".
            Console.WriteLine(e.Error == null ? "Saved!" : "!!!ERROR " + e.Error.Message + "!!!!");
        }

       

        private static void getTypes()
        {
            string json = getJson();
            if(json != null)
            {
                // Only the top-level keys are listed; each is a server type accepted as the second
                // argument by the info, open and download commands.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                foreach (string key in dict.Keys)
                {
                    Console.WriteLine("Support: " + key);
                }
            }
            else
            {
                Console.WriteLine(ERROR_NOT_FOUND_JSON);
            }
        }
        private static void getHelp()
        {
            string[] helper = { "Usage:", "Help: ${filename} help or test ?", "Open Server Page: ${filename} open <type> <verion>", "List Supports: ${filename} list", "Download: ${filename} download <type> <version> <path>", "Info: ${filename} info <type> <verion>", "Example:", "${filename} info spigot 1.18","${filename} download spigot 1.18 C://","${filename} download spigot 1.18","${filename} open spigot 1.18"};
            foreach (string helpl in helper)
            {
                // Lines carrying the placeholder get the program name substituted; the rest are
                // printed unchanged.
                if (helpl.Contains("${filename}"))
                {
                    Console.WriteLine(helpl.Replace("${filename}",filename));
                    continue;
                }
                Console.WriteLine(helpl);
            }
        }
        private static string getJson()
        {
             // The embedded manifest bytes are wrapped in a MemoryStream and decoded to text;
             // every command reads and parses them afresh.
             using (StreamReader reader = new StreamReader(new MemoryStream(Properties.Resources.manifest_version)))
             {
                 return reader.ReadToEnd();
             }
        }
    }
}
