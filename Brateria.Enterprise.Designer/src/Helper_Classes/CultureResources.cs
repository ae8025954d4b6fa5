/*
 * Switches the application's UI language at run time. ChangeCulture sets the thread's UI culture
 * and the generated resources' culture, then refreshes the application-level ObjectDataProvider
 * keyed "Resources", looked up once and cached, so bindings through it re-read their strings.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace Brateria.Enterprise.Designer.Helper_Classes;

public class CultureResources
{
    private static ObjectDataProvider _provider;

    public Properties.Resources GetResourceInstance()
        => new Properties.Resources();

    public static ObjectDataProvider ResourceProvider
    {
        get
        {
            if (_provider == null)
            {
                _provider = (ObjectDataProvider)Application.Current.FindResource("Resources");
            }

            return _provider;
        }
    }

    public static void ChangeCulture(CultureInfo culture)
    {
        Thread.CurrentThread.CurrentUICulture = culture;
        Properties.Resources.Culture = culture;
        ResourceProvider.Refresh();
    }
}
