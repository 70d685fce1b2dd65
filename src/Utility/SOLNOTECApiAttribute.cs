/*
 * Names the entity of the web API that a class stands for, as on SOLNOTECWebConfigurable.
 */
using System;

namespace Crestron.SimplSharpPro.SOLNOTEC.Utility
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
