// Stands in for the HTML engine's helpers (ScriptCallEventArgs, TrioStringObject and the converters between
// .NET objects and SciterValue), STANDINS.md section 4: conversion goes through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.Sciter.Helper
{
    public class ScriptCallEventArgs : EventArgs
    {
        public ScriptCallEventArgs(string action, params SciterValue[] args)
        {
            Action = action;
            Args = args;
        }

        public string Action { get; }

        public SciterValue[] Args { get; }
    }

    public class TrioStringObject<T1, T2, T3>
    {
        public TrioStringObject(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }

        public T1 Item1 { get; }

        public T2 Item2 { get; }

        public T3 Item3 { get; }
    }

    public static class SciterValueConverter
    {
        public static SciterValue ToSciterObject<T>(this T obj) => new SciterValue(obj == null ? JValue.CreateNull() : JToken.FromObject(obj));

        public static SciterValue ToSciterValue(this bool value) => new SciterValue(value);

        /// <summary>Reads the value as a T; false when it is null or does not fit.</summary>
        public static bool TryParseToObject<T>(this SciterValue value, out T result)
        {
            result = default;
            if (value == null || value.Token.Type == JTokenType.Null) return false;
            try
            {
                result = value.Token.ToObject<T>(Reader);
                return true;
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>An exception comes back from the page in the shape ToSciterObject gave it: its message.</summary>
        private sealed class ExceptionReader : JsonConverter<Exception>
        {
            public override bool CanWrite => false;

            public override Exception ReadJson(JsonReader reader, Type objectType, Exception existingValue, bool hasExistingValue, JsonSerializer serializer) =>
                reader.TokenType == JsonToken.Null ? null : new Exception((string)JObject.Load(reader)["Message"]);

            public override void WriteJson(JsonWriter writer, Exception value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        private static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new ExceptionReader() } });

        /// <summary>Reads the first argument, a JSON array, as a list of T.</summary>
        public static bool TryParseToObjectList<T>(this SciterValue[] args, out List<T> result)
        {
            result = null;
            return args != null && args.Length > 0 && args[0]?.Token.Type == JTokenType.Array && args[0].TryParseToObject(out result);
        }
    }
}
