/*
 * Turns an image path string into a frozen, downscaled BitmapImage. It tries the path as given if
 * absolute, otherwise under a per-user application data folder, then the executable's folder, and
 * finally an IMAGENES subfolder using only the file name. Bitmaps sit in a static cache keyed
 * case-insensitively by full path and shared by all instances; a missing file or any error yields
 * Binding.DoNothing.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows;

namespace RestaurantPOS.Client.Converters;

public class StringToImageSourceConverter : IValueConverter
{
    // Caché en memoria para las imágenes de los productos (evita parpadeo y recargas constantes)
    private static readonly ConcurrentDictionary<string, BitmapImage> ImageCache = new(StringComparer.OrdinalIgnoreCase);

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string path && !string.IsNullOrEmpty(path))
        {
            try
            {
                // Forward slashes become the platform separator, so "img/a.png" is checked as
                // img\a.png on Windows.
                string normalized = path.Replace('/', Path.DirectorySeparatorChar);
                
                // 1. Ruta en local AppData
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
                // 2. Ruta en el Servidor
                string serverPath = AppDomain.CurrentDomain.BaseDirectory; // Misma carpeta del WPF por defecto

                string fullPath;
                
                if (Path.IsPathRooted(normalized))
                {
                    fullPath = normalized;
                }
                else
                {
                    fullPath = Path.Combine(appDataPath, normalized);
                    
                    if (!File.Exists(fullPath)) 
                    {
                        fullPath = Path.Combine(serverPath, normalized);
                    }
                }

                if (File.Exists(fullPath))
                {
                    return GetCachedBitmap(fullPath);
                }
                else 
                {
                    // Only the file name survives here, so "menu/drinks/cola.png" is looked up as
                    // IMAGENES/cola.png under the application folder.
                    string fileName = Path.GetFileName(normalized);
                    string strippedPath = Path.Combine(serverPath, "IMAGENES", fileName);
                    if (File.Exists(strippedPath)) 
                    {
                        return GetCachedBitmap(strippedPath);
                    }
                }
            }
            catch 
            { 
                // Fallar silenciosamente 
                return Binding.DoNothing;
            }
        }
        
        // Devolver DoNothing evita una excepción o estado de 'Unset' en el binding
        return Binding.DoNothing;
    }

    private static BitmapImage GetCachedBitmap(string fullPath)
    {
        // Entries are never removed, so a file replaced on disk keeps showing its first cached
        // image.
        return ImageCache.GetOrAdd(fullPath, p =>
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file during EndInit, so it is not held open afterwards; setting
            // only the width keeps the aspect ratio.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 520; // Optimizar RAM, evita cargar imágenes gigantescas íntegras
            bitmap.UriSource = new Uri(p);
            bitmap.EndInit();
            bitmap.Freeze(); // Necesario para cross-thread UI (como UI Virtualization)
            return bitmap;
        });
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
