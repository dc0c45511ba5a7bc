using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.ViewModels

{
    /// <summary>
    /// Pairs a StationMode with its display text for a selector. Both values are set only in the
    /// constructor.
    /// </summary>
    public sealed class ConnectionModeOption : ObservableObject
    {
        public StationMode Mode { get; }
        public string Display { get; }

        public ConnectionModeOption(StationMode mode, string display)
        {
            Mode = mode;
            Display = display;
        }
    }

    /// <summary>
    /// A server found by discovery, carrying what is needed to build a connection. Key identifies
    /// the entry, and LastSeenUtc is held in UTC.
    /// </summary>
    public sealed class DiscoveredServerOption : ObservableObject
    {
        public string Key { get; }
        public string Display { get; }
        public string SqlDataSource { get; }
        public string DatabaseName { get; }
        public DateTime LastSeenUtc { get; }

        public DiscoveredServerOption(
            string key,
            string display,
            string sqlDataSource,
            string databaseName,
            DateTime lastSeenUtc)
        {
            Key = key;
            Display = display;
            SqlDataSource = sqlDataSource;
            DatabaseName = databaseName;
            LastSeenUtc = lastSeenUtc;
        }
    }
}
