/*
 * Registers the application's embedded font collection with Avalonia and makes one family from it
 * both the default and the only fallback. UseFontAlibaba builds a FontSettings, lets the optional
 * delegate change it, then applies FontManagerOptions and adds an EmbeddedFontCollection named by
 * Key and loaded from Source.
 */
using Avalonia.Media.Fonts;
using Avalonia.Media;
using Avalonia;
using System.Diagnostics.CodeAnalysis;
using System;

namespace FtpWebdavUtility.Common;

public static class AvaloniaAppBuilderExtensions
{
    public static AppBuilder UseFontAlibaba([DisallowNull] this AppBuilder builder, Action<FontSettings>? configDelegate = default)
    {
        var setting = new FontSettings();
        // With no delegate the defaults below are used unchanged.
        configDelegate?.Invoke(setting);

        return builder.With(new FontManagerOptions()
        {
            DefaultFamilyName = setting.DefaultFontFamily,
            FontFallbacks = new FontFallback[]
            {
                 new FontFallback{
                    FontFamily = new FontFamily(setting.DefaultFontFamily) }
            }
        }).ConfigureFonts(manager =>
        {
            manager.AddFontCollection(new EmbeddedFontCollection(setting.Key, setting.Source));
        });
    }
}

public class FontSettings
{
    public Uri Key { get; set; } = new Uri("fonts:MyDesignFontFamilies", UriKind.Absolute);

    public Uri Source { get; set; } = new Uri("avares://FtpWebdavUtility/Assets/Fonts/AlibabaPuHuiTi",
        UriKind.Absolute);

    /// <summary>
    /// This is a field, not a property. Its part before '#' matches Key, so a caller that changes
    /// Key must change this too, or the default family would name a collection that was never
    /// added.
    /// </summary>
    public string DefaultFontFamily = "fonts:MyDesignFontFamilies#Alibaba PuHuiTi";
}
