/*
 * Wraps an NLog Logger so that every message passes through SanitizeForLog before it is written at
 * the requested level. The overloads that take an exception forward it untouched, and only the
 * message text is cleaned.
 */
using System;
using System.Text.RegularExpressions;
using NLog;

namespace MeshWebCore.WebApi.Loggers
{
    public class LoggerWrapper : ILoggerWrapper
    {
        private readonly Logger _logger;

        public LoggerWrapper(Logger logger)
        {
            _logger = logger;
        }

        public void Error(Exception ex, string message)
        {
            var sanitizedMessage = SanitizeForLog(message);
            _logger.Error(ex, sanitizedMessage);
        }

        public void Error(string message)
        {
            var sanitizedMessage = SanitizeForLog(message);
            _logger.Error(sanitizedMessage);
        }

        public void Debug(Exception ex, string message)
        {
            var sanitizedMessage = SanitizeForLog(message);
            _logger.Debug(ex, sanitizedMessage);
        }

        public void Debug(string message)
        {
            var sanitizedMessage = SanitizeForLog(message);
            _logger.Debug(sanitizedMessage);
        }

        public void Warn(Exception ex, string message)
        {
            var sanitizedMessage = SanitizeForLog(message);
            _logger.Warn(ex, sanitizedMessage);
        }

        public void Warn(string message)
        {
            var sanitizedMessage = SanitizeForLog(message);
            _logger.Warn(sanitizedMessage);
        }

        public void Info(string message)
        {
            var sanitizedMessage = SanitizeForLog(message);
            _logger.Info(sanitizedMessage);
        }

        /// <summary>
        /// A null or empty message becomes an empty string, so the logger never receives null.
        /// </summary>
        private static string SanitizeForLog(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            // Removes every run of Unicode "Other" characters, such as control and format
            // characters, so "a\r\nb" is written as "ab" and one entry cannot look like several
            // lines. The one-second timeout makes a very slow match throw
            // RegexMatchTimeoutException.
            return Regex.Replace(
                input,
                @"[\p{C}]+",
                string.Empty,
                RegexOptions.None,
                TimeSpan.FromSeconds(1));
        }
    }
}
