/*
 * A plain record pairing a log message with its timestamp.
 */
using System;

namespace AvaloniaCrossPlatform.Models
{
    public class Log
    {
        public DateTime DateTime { get; set; }

        public string Message { get; set; }
    }
}
