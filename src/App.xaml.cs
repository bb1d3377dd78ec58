/*
 * Downloads, unpacks and launches a build of an application from an update server, and reports
 * each step through a bindable Info property. FindVersion must run first: it sets and, if missing,
 * creates a hidden per-user folder under AppData, then reads the version string from the server.
 * CheckIfVersionExistsAndDownload checks that this version stays inside that folder and either
 * reuses an extracted copy or downloads a zip, extracts it, keeps only that version's folder and
 * starts its BrileTia.exe before ending the current process.
 */
using System;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Net.Http;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;

namespace BrileTia.Starter;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>

public partial class App : Application
{
}

public class BriletiaStarter : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
    {
        // Copying the event to a local first means a handler removed on another thread between the
        // null check and the call cannot cause a null invocation.
        PropertyChangedEventHandler? handler = PropertyChanged;
        if (handler != null)
        {
            handler(this, new PropertyChangedEventArgs(name));
        }
    }

    private int _progress = 0;
    public int Progress
    {
        get { return _progress; }
        set { _progress = value; OnPropertyChanged("Progress"); }
    }

    private string _info;
    public string Info
    {
        get { return _info; }
        set { _info = value; OnPropertyChanged("Info"); }
    }

    public async Task<string> FindVersion()
    {
        GetMainPath();
        Info = "Checking for version on server....";
        using var cl = new HttpClient();
        // The response body is returned as is and later used as a folder name and zip name.
        var response = await cl.GetStringAsync(mainUrl + "/" + versioninfo);
        Info = "Found version: " + response;
        return response;
    }

    private string _mainPath = "";

    private void GetMainPath()
    {
        _mainPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrileTia");
        if (Directory.Exists(_mainPath))
            return;
        DirectoryInfo di = Directory.CreateDirectory(_mainPath);
        di.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
    }

    /// <summary>
    /// The environment variable, read once when the class initializes, overrides the default server
    /// address.
    /// </summary>
    static string mainUrl = Environment.GetEnvironmentVariable("BRILETIA_UPDATE_URL") ?? "https://update.vendor.example";
    static string versioninfo = "versioninfo.txt";

    public async Task CheckIfVersionExistsAndDownload(string version)
    {
        Info = "Checking if version " + version + " is downloaded";
        // Rejects names that resolve outside the main folder, such as "..\\Other", which would
        // otherwise be used for extraction, deletion and launching.
        if (!IsInsideMainPath(version))
        {
            Info = "Invalid version " + version;
            return;
        }
        if (Directory.Exists(System.IO.Path.Combine(_mainPath, version)))
        {
            //version exists, run
            StartApp(version);
            return;
        }
        //need to download version
        Info = "Downloading version " + version + " from server";
        using var cl = new HttpClient();
        var bytes = await cl.GetByteArrayAsync(mainUrl + "/" + version + ".zip");
        var zipPath = System.IO.Path.Combine(_mainPath, "temp.zip");
        File.WriteAllBytes(zipPath, bytes);
        Info = "New version downloaded, extracting...";
        var destination = System.IO.Path.Combine(_mainPath, version);
        // Extracting into a temp folder and then moving it means the version folder appears only
        // after extraction completes, so the existence check above never sees a half-extracted
        // build.
        var extracting = System.IO.Path.Combine(_mainPath, "temp");
        if (Directory.Exists(extracting))
            Directory.Delete(extracting, true);
        using (var archive = ZipFile.OpenRead(zipPath))
            archive.ExtractToDirectory(extracting);
        Directory.Move(extracting, destination);
        File.Delete(zipPath);
        // Every other folder in the main folder is removed, and any delete failure is ignored.
        RemoveOldDirectories(version);
        Info = "New version extracted";
        StartApp(version);
    }

    private bool IsInsideMainPath(string version)
    {
        var basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(_mainPath) ? "." : _mainPath);
        var target = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, version));
        // Adding a separator stops a sibling such as "BrileTia2" from matching, and an empty
        // version resolves to the base itself and fails.
        var prefix = System.IO.Path.TrimEndingDirectorySeparator(basePath) + System.IO.Path.DirectorySeparatorChar;
        return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private void RemoveOldDirectories(string version)
    {
        var root = new DirectoryInfo(_mainPath);
        foreach (var directory in root.GetDirectories().Where(x => x.Name != version).ToList())
        {
            try
            {
                Info = "Removing old version " + directory.Name;
                directory.Delete(true);
            }
            catch { }
        }
    }

    private void StartApp(string version)
    {
        try
        {
            Info = "Staring version " + version;
            var psi = new ProcessStartInfo();
            psi.FileName = System.IO.Path.Combine(_mainPath, version, "BrileTia.exe");
            psi.WorkingDirectory = System.IO.Path.Combine(_mainPath, version);
            var p = new Process();
            p.StartInfo = psi;
            p.Start();
            // The launcher exits only after Start succeeds; if starting throws, Kill is skipped
            // and the error message is shown in Info.
            Process.GetCurrentProcess().Kill();
        }
        catch (Exception ex)
        {
            Info = ex.Message;
        }
    }
}
