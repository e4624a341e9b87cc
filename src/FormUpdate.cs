/*
 * Shows a small progress window that downloads a new executable into the calling program's folder
 * and then starts it. The constructor stores the properties URL and the sender path. The Load
 * handler, hooked up in InitializeComponent, reads the properties text with GetUpdateProperties,
 * parses it with App.GetApp, builds the download address from the properties file's folder and
 * checks the target path with IsInsideFolder. A WebClient then downloads asynchronously, with
 * ProgressChanged driving the bar and a completion lambda that either reports failure or launches
 * the downloaded file before closing the form.
 */
using ProgramUpdate.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace ProgramUpdate
{
    public class FormUpdate : Form
    {
        /// <summary>
        /// Absolute URL of the properties text; its containing folder is also the base for the
        /// executable's download address.
        /// </summary>
        private string PropertiesUrl;
        private string FolderUpdate;
        /// <summary>
        /// Full path of the program that started the update; the Load handler uses only its
        /// directory, as the place to save the new executable.
        /// </summary>
        private string SenderAppPath;
        private IContainer components;
        private Label lblDurum;
        private Label lblBaslik;
        private ProgressBar progressBarUpdate;

        public FormUpdate(string propertiesUrl, string senderAppPath)
        {
            InitializeComponent();

            PropertiesUrl = propertiesUrl;
            SenderAppPath = senderAppPath;
        }

        private void FormUpdate_Load(object sender, EventArgs e)
        {
            // Main passes an empty URL when too few arguments arrive, so this stops the update
            // before any network access.
            if (PropertiesUrl.Equals(""))
            {
                MessageBox.Show("Boş");
                Close(); return;
            }

            lblDurum.Text = "Güncelleme Başladı.";

            // Blocks the UI thread until the whole properties text is read; GetApp then pulls the
            // Program, NewName and VersionCode values out of it.
            string properties = GetUpdateProperties(PropertiesUrl);
            App app = App.GetApp(properties);

            // The title prefers NewName and falls back to AppExe; when both are empty the designer
            // text stays.
            if (!string.IsNullOrEmpty(app.NewName))
            {
                lblBaslik.Text = app.NewName + " Güncelleniyor";
            }
            else if (!string.IsNullOrEmpty(app.AppExe))
            {
                lblBaslik.Text = app.AppExe + " Güncelleniyor";
            }

            // Resolving "." against the properties URL drops its last segment, so a URL ending in
            // /upd/app.txt becomes one ending in /upd/.
            Uri adres = new Uri(new Uri(PropertiesUrl), ".");

            // OriginalString keeps the trailing slash, so plain concatenation appends AppExe as a
            // file name inside that folder.
            string dosyaAdresi = adres.OriginalString + app.AppExe;

            string senderDir = Path.GetDirectoryName(SenderAppPath);
            // The file is saved under NewName plus .exe, not under AppExe's name, so the launched
            // file takes the NewName.
            string destinationFile = Path.Combine(senderDir, app.NewName + ".exe");
            // Rejects a NewName that escapes the sender's folder, e.g. "..\x" combines to
            // dir\..\x.exe, resolves to the parent folder and fails the prefix check.
            if (!IsInsideFolder(senderDir, destinationFile))
            {
                MessageBox.Show("Geçersiz dosya adı!");
                Close(); return;
            }
            WebClient client = new WebClient();
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
            // Runs once the asynchronous download ends; the client is disposed first because it is
            // not used for any further request.
            client.DownloadFileCompleted += (s, ee) =>
            {
                client.Dispose();
                // On an error or a cancellation the downloaded file is never started, and the form
                // only shows a message and closes.
                if (ee.Error != null || ee.Cancelled)
                {
                    MessageBox.Show("Güncelleme indirilemedi!");
                    Close(); return;
                }
                lblDurum.Text = "Program Kuruldu. Açılıyor...";
                // Sets the bar to full because the last progress event may have reported less than
                // 100.
                progressBarUpdate.Value = 100;

                // Starts the new executable by its full path; closing this main form then ends the
                // updater's message loop.
                Process.Start(destinationFile);
                Close(); return;
            };
            // Returns at once, so Load finishes and the form stays open while the download events
            // arrive on the UI thread.
            client.DownloadFileAsync(new Uri(dosyaAdresi), destinationFile);
        }

        private void FormUpdate_Loada(object sender, EventArgs e)
        {
            if (PropertiesUrl.Equals(""))
            {
                MessageBox.Show("Boş");
                Close(); return;
            }
            lblDurum.Text = "Güncelleme Başladı.";

            var properties = GetUpdateProperties(PropertiesUrl);
            App app = App.GetApp(properties);
            if (!string.IsNullOrEmpty(app.NewName))
            {
                lblBaslik.Text = app.NewName + " Güncelleniyor";
            }
            else if (!string.IsNullOrEmpty(app.AppExe))
            {
                lblBaslik.Text = app.AppExe + " Güncelleniyor";
            }

            Uri adres = new Uri(new Uri(PropertiesUrl), ".");

            var dosyaAdresi = adres.OriginalString;

            WebClient client = new WebClient();
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
            if (app.AppExe.Contains(".rar"))
            {
                var url = dosyaAdresi + app.AppExe;
                var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!IsInsideFolder(currentDirectory, Path.Combine(currentDirectory, app.AppExe)) ||
                    !IsInsideFolder(currentDirectory, Path.Combine(currentDirectory, app.NewName + ".exe")))
                {
                    MessageBox.Show("Geçersiz dosya adı!");
                    Close(); return;
                }
                client.DownloadFileCompleted += (s, ee) =>
                {
                    lblDurum.Text = "Dosya indirildi. Açılıyor...";
                    progressBarUpdate.Value = 80;

                    ExtractRarFile(Path.Combine(currentDirectory, app.AppExe), currentDirectory);
                    Application.DoEvents();
                    File.Move(Path.Combine(currentDirectory, app.NewName + ".exe"), SenderAppPath);

                    Close();
                };
                client.DownloadFileAsync(new Uri(url), Path.Combine(currentDirectory, app.AppExe));
            }
            else
            {
                var programName = Path.GetFileName(SenderAppPath);
                var url = dosyaAdresi + programName;
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                client.DownloadFileAsync(new Uri(url), SenderAppPath);
            }

        }

        /// <summary>
        /// Downloads the whole response body as one string decoded with the windows-1254 code page.
        /// Closing the reader also closes the response stream it wraps.
        /// </summary>
        private string GetUpdateProperties(string url)
        {
            WebRequest wr = WebRequest.Create(url);
            Stream stream = wr.GetResponse().GetResponseStream();



            StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("windows-1254"));
            string properties = sr.ReadToEnd();
            sr.Close();
            sr.Dispose();
            return properties;
        }

        /// <summary>
        /// Normalizes both paths with GetFullPath and compares them by prefix, ignoring case; an
        /// empty base means the current directory. The trailing separator added to root keeps a
        /// sibling such as C:\app2 from matching the base C:\app.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the percentage straight into the bar; its range stays at the default 0 to 100,
        /// which matches the reported percentages.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBarUpdate.Value = e.ProgressPercentage;
        }

        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            lblDurum.Text = "Program Kuruldu. Açılıyor...";
            progressBarUpdate.Value = 100;

            Process.Start(SenderAppPath);
            Close();
        }

        private void ExtractRarFile(string sourceFile, string destinationFolder)
        {
            string winrarPath = @"WinRAR.exe";
            Process proc = new Process();

            if (!File.Exists(winrarPath))
            {
                MessageBox.Show("WinRAR programı bulunamadı!");
                return;
            }

            proc.StartInfo = new ProcessStartInfo(winrarPath);
            proc.StartInfo.Arguments = String.Format("x -s \"{0}\" *.* \"{1}\\\"",
                                                            sourceFile,
                                                            destinationFolder);
            proc.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Designer layout for the two labels and the bar; it also hooks FormUpdate_Load to Load,
        /// and that is what starts the update when the form first loads.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUpdate));
            this.lblDurum = new System.Windows.Forms.Label();
            this.lblBaslik = new System.Windows.Forms.Label();
            this.progressBarUpdate = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // lblDurum
            // 
            this.lblDurum.AutoSize = true;
            this.lblDurum.Location = new System.Drawing.Point(12, 88);
            this.lblDurum.Name = "lblDurum";
            this.lblDurum.Size = new System.Drawing.Size(103, 13);
            this.lblDurum.TabIndex = 12;
            this.lblDurum.Text = "Güncelleme Durumu";
            // 
            // lblBaslik
            // 
            this.lblBaslik.AutoSize = true;
            this.lblBaslik.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.lblBaslik.Location = new System.Drawing.Point(12, 20);
            this.lblBaslik.Name = "lblBaslik";
            this.lblBaslik.Size = new System.Drawing.Size(95, 15);
            this.lblBaslik.TabIndex = 11;
            this.lblBaslik.Text = "Güncelleniyor";
            // 
            // progressBarUpdate
            // 
            this.progressBarUpdate.Location = new System.Drawing.Point(12, 50);
            this.progressBarUpdate.Name = "progressBarUpdate";
            this.progressBarUpdate.Size = new System.Drawing.Size(399, 23);
            this.progressBarUpdate.TabIndex = 10;
            // 
            // FormUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(432, 124);
            this.Controls.Add(this.lblDurum);
            this.Controls.Add(this.lblBaslik);
            this.Controls.Add(this.progressBarUpdate);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Program Update";
            this.Load += new System.EventHandler(this.FormUpdate_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
