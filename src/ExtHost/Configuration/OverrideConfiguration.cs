/*
 * Holds one configuration override as plain properties: a list of keys, their JSON contents, and a
 * list of identifiers.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.Configuration
{
    internal class OverrideConfiguration : BaseBean
    {
        public List<String> keys { get; set; }

        public JObject contents { get; set; }

        public List<String> identifiers { get; set; }
    }
}
