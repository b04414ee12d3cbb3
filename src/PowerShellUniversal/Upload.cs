/*
 * An Upload records a file whose bytes live on disk at FileName rather than in the object. RawData
 * reads the whole file on every access, Data base64-encodes that result, and ToString wraps Data,
 * Name and Type into a JSON-shaped string. JsonIgnore keeps Json.NET from serializing Data and
 * RawData.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class Upload : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string UploadId { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public string FileName { get; set; }

        [DataMember(Order = 5)]
        public DateTime TimeStamp { get; set; }

        [DataMember(Order = 6)]
        public string ContentType { get; set; }

        public string Type { get { return ContentType; } }

        [JsonIgnore]
        public string Data
        {
            get
            {
                if (RawData != null)
                {
                    return Convert.ToBase64String(RawData);
                }

                return null;
            }
        }

        [JsonIgnore]
        public byte[] RawData
        {
            get
            {
                if (FileName != null)
                {
                    // Reads from disk on each access and throws if the file is missing, while a
                    // null FileName gives null.
                    return System.IO.File.ReadAllBytes(this.FileName);
                }

                return null;
            }
        }



        /// <summary>
        /// Every call reads the file through Data. A null FileName makes Data null, which
        /// concatenates as empty text inside the data quotes.
        /// </summary>
        public override string ToString()
        {
            // { "data": "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAA8AAAAH0CAYAAAAOlZVtAAAgAElEQVR4XuydB5QWRdb36/k+AQMY...", "name": "MyFile.ext", "type": "image/png" }
            return "{ \"data\": \"" + Data + "\", \"name\": \"" + Name + "\", \"type\": \"" + Type + "\"  }";
        }
    }
}
