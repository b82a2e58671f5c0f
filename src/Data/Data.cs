using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Data
{
    public class Crash
    {
        public string Message { get; set; }
        public string CallStack { get; set; }
        public string Software { get; set; }
        public string SoftwareVersion { get; set; }
        public string DomainSid { get; set; }
        public string UserName { get; set; }
        public DateTime Dato { get; set; }
    }

    public static class JsonHandler
    {
        public static List<T> ListFromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<List<T>>(json);
        }

        public static string JsonFromList<T>(List<T> list)
        {
            return JsonConvert.SerializeObject(list, Formatting.Indented);
        }
    }

    public class SessionManager
    {
    }

    public class SymbolManager
    {
    }

    public class PatientInfoDummy
    {
    }
}
