/*
 * Property attribute describing one switch of a command's options type. Parser reads its Name,
 * Mandatory flag and descriptions, and fills in Type and HasValue itself.
 */
using System;

namespace CommandLineParser
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    class Switch : Attribute
    {
        public Switch(string name)
        {
            Name = name;
            Mandatory = false;
            ShortDescription = "";
            LongDescription = "";

        }
        public string Name { get; private set; }
        public bool Mandatory { get; set; }
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        /// <summary>
        /// HasValue marks the switch as seen during one parse; Type records the tagged property's
        /// type.
        /// </summary>
        internal bool HasValue { get; set; }
        internal Type Type { get; set; }
    }

}
