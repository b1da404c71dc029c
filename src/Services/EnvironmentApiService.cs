/*
 * Picks the API base URL from a case-insensitive prefix on the username, and strips that prefix to
 * leave the bare name. Both methods check the same four prefixes: "qa:" and "dev:" select QAUrl,
 * and "proto:" and "prot:" select ProtoUrl. A username with any other prefix, or none, uses
 * BaseUrl.
 */
using System;
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Services
{
    public class EnvironmentApiService : IEnvironmentApiService
    {
        private readonly ApiSettings _apiSettings;

        public EnvironmentApiService(ApiSettings apiSettings)
        {
            _apiSettings = apiSettings;
        }

        public string GetApiUrl(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                return _apiSettings.BaseUrl;

            // Check for QA prefix
            var lowerUsername = username.ToLowerInvariant();
            if (lowerUsername.StartsWith("qa:") || lowerUsername.StartsWith("dev:"))
            {
                // An unset QA URL falls back to BaseUrl instead of returning an empty string. For
                // example, "DEV:alice" with a blank QAUrl yields BaseUrl.
                return string.IsNullOrWhiteSpace(_apiSettings.QAUrl) 
                    ? _apiSettings.BaseUrl 
                    : _apiSettings.QAUrl;
            }

            // Check for Prototype prefix
            if (lowerUsername.StartsWith("proto:") || lowerUsername.StartsWith("prot:"))
            {
                return string.IsNullOrWhiteSpace(_apiSettings.ProtoUrl) 
                    ? _apiSettings.BaseUrl 
                    : _apiSettings.ProtoUrl;
            }

            // Default to Production
            return _apiSettings.BaseUrl;
        }

        public string GetCleanUsername(string username)
        {
            // Null or whitespace input is returned unchanged, so the result can be null.
            if (string.IsNullOrWhiteSpace(username))
                return username;

            // Lowercasing is used only for the prefix tests. Each Substring cuts the original
            // string by the prefix length, colon included, so the rest keeps its case: "QA:Bob"
            // gives "Bob".
            var lowerUsername = username.ToLowerInvariant();

            // Remove QA/Dev prefix
            if (lowerUsername.StartsWith("qa:"))
                return username.Substring(3);
            if (lowerUsername.StartsWith("dev:"))
                return username.Substring(4);

            // Remove Prototype prefix
            if (lowerUsername.StartsWith("proto:"))
                return username.Substring(6);
            if (lowerUsername.StartsWith("prot:"))
                return username.Substring(5);

            return username;
        }
    }
}
