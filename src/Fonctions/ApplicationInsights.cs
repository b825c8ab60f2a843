/*
 * Sends named usage events with a count to Application Insights through one client, created lazily
 * under a lock on first use. Any failure is logged and swallowed, so the caller goes on.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Outils_Excel___Zalteno.Fonctions.Logging;
using System;

namespace Outils_Excel___Zalteno.Fonctions
{
    /// <summary>
    /// Télémétrie d'usage (Application Insights). Connexion lue dans APPLICATIONINSIGHTS_CONNECTION_STRING :
    /// sans elle, rien n'est envoyé. Ne fait jamais planter l'appelant.
    /// </summary>
    internal static class ApplicationInsights
    {
        private static readonly object _lock = new object();
        private static TelemetryClient _client;

        public static void ApplicationInsight(string evenement, int nombre = 1, bool flush = false)
        {
            try
            {
                TelemetryClient client = Client();
                // Without a connection string the event is dropped and _client stays null. The
                // variable is read again on the next call, so setting it later starts sending.
                if (client == null) return;

                var telemetrie = new EventTelemetry(evenement);
                telemetrie.Metrics["Nombre"] = nombre;
                client.TrackEvent(telemetrie);
                // Flush sends buffered telemetry now instead of waiting for the channel's next
                // send.
                if (flush) client.Flush();
            }
            catch (Exception ex)
            {
                Logger.Error($"Télémétrie '{evenement}'", ex);
            }
        }

        private static TelemetryClient Client()
        {
            lock (_lock)
            {
                if (_client != null) return _client;
                string connexion = Environment.GetEnvironmentVariable("APPLICATIONINSIGHTS_CONNECTION_STRING");
                if (string.IsNullOrWhiteSpace(connexion)) return null;

                var configuration = new TelemetryConfiguration { ConnectionString = connexion };
                _client = new TelemetryClient(configuration);
                return _client;
            }
        }
    }
}
