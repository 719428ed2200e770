/*
 * Plain data types that describe one model entry. The nested RequestHeader holds an authorization
 * value and RequestBody holds a model value. IsDefault is nullable, so an unset value stays
 * distinct from false.
 */
using System;
using Newtonsoft.Json;

namespace PriteDor.Extension.Bean
{
    public class RequestBody
    {
        public string Model { get; set; }
    }

    public class RequestHeader
    {
        public string Authorization { get; set; }
    }

    public class Model
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool? IsDefault { get; set; }
        public bool Configurable { get; set; }
        public bool Configured { get; set; }
        public string ApiProvider { get; set; }
        public string RequestPath { get; set; }
        public RequestHeader RequestHeader { get; set; }
        public RequestBody RequestBody { get; set; }
    }
}
