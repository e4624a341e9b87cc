/*
 * Tests the updater end to end. A local HTTP listener serves a properties file and the program's
 * bytes. Program.Main is invoked through the entry point of the assembly that holds FormUpdate,
 * and a timer closes the message boxes it shows and collects their texts. Every run goes through
 * one shared STA thread fed by a blocking queue, while the test thread waits on an event that is
 * set when Main returns. Each request path is recorded so a test can prove a file was never
 * fetched, and each test instance works in its own fresh temp folder.
 */
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ProgramUpdate.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Written by the listener thread and read by the test thread, so writes are locked.
        /// </summary>
        private readonly List<string> requests = new List<string>();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // Serves the given files on 127.0.0.1 and notes each path asked for; returns the server's address.
        private string Serve(Dictionary<string, byte[]> files)
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // HttpListener can take that port for its prefix.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    // GetContext blocks until a request arrives. The thread is a background
                    // thread, so the loop ends when the test process exits.
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    lock (requests)
                    {
                        requests.Add(path);
                    }
                    byte[] body;
                    if (files.TryGetValue(path, out body))
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        // Unknown paths get a 404, which the failing-download test relies on.
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        // Mono hands a download's completion to the first thread that ran a form, so every run shares one thread.
        private static readonly BlockingCollection<Action> formThread = StartFormThread();

        private static BlockingCollection<Action> StartFormThread()
        {
            BlockingCollection<Action> runs = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                // Runs the queued actions one after another on this single thread, so a run never
                // starts before the previous one has finished.
                foreach (Action run in runs.GetConsumingEnumerable())
                {
                    run();
                }
            });
            thread.IsBackground = true;
            // STA is required for Windows Forms to create forms and message boxes on this thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return runs;
        }

        // Runs Program.Main as the sender starts it; a timer closes each message box and returns its texts.
        private static List<string> RunMain(params string[] args)
        {
            List<string> messages = new List<string>();
            ManualResetEventSlim closed = new ManualResetEventSlim();
            formThread.Add(() =>
            {
                // A Windows Forms timer ticks on this thread's message loop, so it fires while
                // Main's own forms are running.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    // FormUpdate is skipped. Every other open form is treated as a message box,
                    // and its private string fields are taken as its texts before it is closed.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !(f is FormUpdate)).ToList())
                    {
                        messages.AddRange(form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                            .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(form)));
                        form.Close();
                    }
                };
                timer.Start();
                try
                {
                    // Invoke runs Main synchronously and returns only once its message loop has
                    // ended.
                    typeof(FormUpdate).Assembly.EntryPoint.Invoke(null, new object[] { args });
                }
                finally
                {
                    // Because this is in finally, the event is set even if Main throws, so the
                    // wait below does not hang.
                    timer.Dispose();
                    closed.Set();
                }
            });
            Assert.True(closed.Wait(30000), "the form did not close");
            return messages;
        }

        private static byte[] Properties(string newName)
        {
            // Code page 1254 encodes "Müşteri" as single bytes, so the parser must decode it the
            // same way to produce the expected file name.
            return Encoding.GetEncoding("windows-1254").GetBytes("Program: Yeni.exe; NewName: " + newName + "; VersionCode: 7;");
        }

        [Fact]
        public void Update_DownloadsTheProgramUnderItsNewNameAndStartsIt()
        {
            // Compiles a tiny executable that writes a "started" file into its own base directory,
            // which proves it was launched from the sender folder.
            string program = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = program },
                "class P { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"started\", \"\"); } }");
            Assert.False(compiled.Errors.HasErrors);
            byte[] served = File.ReadAllBytes(program);
            string url = Serve(new Dictionary<string, byte[]> { { "/guncelleme/update.txt", Properties("Müşteri") }, { "/guncelleme/Yeni.exe", served }, { "/yok/update.txt", Properties("Eski") } });
            string sender = Path.Combine(folder, "sender dir");
            Directory.CreateDirectory(sender);

            // The sender path is split at its space across two arguments. The assertions below
            // expect them to be joined back into "sender dir".
            RunMain(url + "guncelleme/update.txt", folder + "/sender", "dir/MyApp.exe");

            Assert.Equal(served, File.ReadAllBytes(Path.Combine(sender, "Müşteri.exe")));
            // Polls for at most 100 × 100 ms = 10 seconds, because the started program runs on its
            // own.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(sender, "started")); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(Path.Combine(sender, "started")), "the new program was not started");

            // The program is missing on the server: the download fails and nothing is started.
            Assert.Contains("Güncelleme indirilemedi!", RunMain(url + "yok/update.txt", Path.Combine(sender, "MyApp.exe")));
        }

        [Fact]
        public void MissingArguments_SayEmptyAndClose()
        {
            // Both no arguments and a single argument must produce the "Boş" message.
            Assert.Contains("Boş", RunMain());
            Assert.Contains("Boş", RunMain("update.txt"));
        }

        [Fact]
        public void NewNameOutsideTheSenderFolder_IsRefusedAndNothingIsDownloaded()
        {
            // The new name "../x" would resolve to folder/x.exe, one level above the sender
            // folder.
            string url = Serve(new Dictionary<string, byte[]> { { "/update.txt", Properties("../x") }, { "/Yeni.exe", new byte[] { 1 } } });
            string sender = Path.Combine(folder, "sender");
            Directory.CreateDirectory(sender);

            Assert.Contains("Geçersiz dosya adı!", RunMain(url + "update.txt", Path.Combine(sender, "MyApp.exe")));
            // The exe must never be requested, which shows the name is rejected before any
            // download starts.
            Assert.DoesNotContain("/Yeni.exe", requests);
            Assert.False(File.Exists(Path.Combine(folder, "x.exe")));
        }
    }
}
