// Stand-in for ReactiveUI.Fody, which is not served here: the [Reactive] attribute. The real
// package weaves property-change notification into such properties at build time; this stand-in
// only lets the marked properties compile.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
