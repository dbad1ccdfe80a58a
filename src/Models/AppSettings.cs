/*
 * Persists the window's settings as XML and reads them back. AppSettings is a plain bag of public
 * fields that XmlSerializer writes and reads. SettingsManagement opens and closes the file stream
 * around each call. Loading never throws: a missing or unreadable file yields a fresh AppSettings
 * with the constructor's defaults.
 */
using System.Xml.Serialization;
using System.IO;

namespace FtpWebdavUtility.Models;


public class AppSettings
{
    public int InstallType;
    public string FolderPath;
    public string IpAddress;
    public int PortNo;
    public bool IsCheckedAuth;
    public AuthenticationEntity AuthenticationModel;

    public bool FtpCheck;
    public bool WebdavCheck;
    public bool IsVisibleCheckBox;

    /// <summary>
    /// XmlSerializer needs this parameterless constructor. Its values are also what a first run or
    /// a failed load returns, e.g. port 2121 with install type 0.
    /// </summary>
    public AppSettings()
    {
        InstallType = 0;
        FolderPath = @"";
        IpAddress = string.Empty;
        PortNo = 2121;
        IsCheckedAuth = false;
        AuthenticationModel = new AuthenticationEntity();
        WebdavCheck = false;
        FtpCheck = false;
        IsVisibleCheckBox = true;
    }
}

public static class SettingsManagement
{
    /// <summary>
    /// A failure to create or write the file is thrown to the caller, which reports it.
    /// </summary>
    public static void SaveAppSettings(AppSettings settings, string filename)
    {
        FileStream? stream = null;

        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
            // FileMode.Create truncates an existing file, so each save replaces the whole
            // document.
            stream = new FileStream(filename, FileMode.Create);
            serializer.Serialize(stream, settings);
        }
        finally
        {
            if (stream != null)
                stream.Close();
        }
    }

    /// <summary>
    /// Any exception, such as malformed XML, is swallowed, and the default instance built on the
    /// first line is returned.
    /// </summary>
    public static AppSettings GetAppSettings(string filename)
    {
        AppSettings settings = new AppSettings();
        FileStream? stream = null;

        try
        {
            if (File.Exists(filename))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
                stream = new FileStream(filename, FileMode.Open);
                settings = (AppSettings) serializer.Deserialize(stream);
            }
        }
        catch
        {
        }
        finally
        {
            if (stream != null)
                stream.Close();
        }

        return settings;
    }
}
