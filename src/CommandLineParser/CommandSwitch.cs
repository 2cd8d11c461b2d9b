/*
 * Attribute naming a command on a top-level options property; Description feeds the command list
 * help.
 */
using System;

namespace CommandLineParser
{
    [AttributeUsage(AttributeTargets.Property)]
    class CommandSwitch : Attribute
    {
        public CommandSwitch(string name)
        {
            Name = name;
            Description = "";
        }
        public string Name { get; private set; }
        public string Description { get; set; }
    }

}
