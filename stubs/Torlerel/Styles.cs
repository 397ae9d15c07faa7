// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call.
using System;
using System.Collections.Generic;

namespace Torlerel.Core.Styles
{
    public class Style
    {
        public Type? TargetType { get; set; }

        public List<Setter> Setters { get; } = new List<Setter>();

        public List<object> Triggers { get; } = new List<object>();
    }

    public class Setter
    {
        public string Property { get; set; } = string.Empty;

        public object? Value { get; set; }
    }

    public class Trigger
    {
        public string Property { get; set; } = string.Empty;

        public object? Value { get; set; }

        public List<Setter> Setters { get; } = new List<Setter>();
    }

    public class DataTrigger
    {
        public string Path { get; set; } = string.Empty;

        public object? Value { get; set; }

        public List<Setter> Setters { get; } = new List<Setter>();
    }
}
