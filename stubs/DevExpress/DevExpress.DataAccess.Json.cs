// Stand-in for DevExpress.DataAccess.Json (not served by any registry): only the types that the project's files call.
// Fill parses the JSON text; the stand-in report renderer reads DataSet sources only.
using System;
using System.Collections.Generic;

namespace DevExpress.DataAccess.Json
{
    public enum JsonNodeType { Object, Array, Property }

    public class JsonSchemaNode
    {
        public JsonSchemaNode(string name, bool selected, JsonNodeType nodeType) : this(name, selected, nodeType, null) { }
        public JsonSchemaNode(string name, bool selected, JsonNodeType nodeType, Type type) { Name = name; Selected = selected; NodeType = nodeType; Type = type; }
        public string Name { get; private set; }
        public bool Selected { get; private set; }
        public JsonNodeType NodeType { get; private set; }
        public Type Type { get; private set; }
        public List<JsonSchemaNode> Nodes { get; } = new List<JsonSchemaNode>();
    }

    public abstract class JsonSourceBase { }

    public class CustomJsonSource : JsonSourceBase
    {
        public CustomJsonSource(string json) { Json = json; }
        public string Json { get; private set; }
    }

    public class JsonDataSource
    {
        public string Name { get; set; }
        public JsonSourceBase JsonSource { get; set; }
        public JsonSchemaNode Schema { get; set; }
        public object Data { get; private set; }
        public void Fill() { var custom = JsonSource as CustomJsonSource; Data = custom == null ? null : Newtonsoft.Json.Linq.JToken.Parse(custom.Json); }
    }
}
