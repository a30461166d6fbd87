/*
 * Plain data holder for one error record: its position, message text and integer timestamp.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AsteriskClient
{
    public class ErrorLogEntry
    {
        public int Index { get; set; }
        public string ErrorMessage { get; set; }
        public int Timestamp { get; set; }
    }

}
