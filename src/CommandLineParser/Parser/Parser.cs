/*
 * Fills a nested options object from command-line arguments by reflection. Each property of the
 * top-level object carries a CommandSwitch, and the property's type holds the Switch-tagged
 * properties for that command. Parse collects these into _commands and matches args[0] to a
 * command. It then assigns a fresh instance of that command's type and walks the remaining tokens
 * to set its properties. Help requests and usage errors surface as ParserException. ParseCommand
 * reads _commands, so Parse must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CommandLineParser.Parser
{
    class Parser
    {
        /// <summary>
        /// Maps each command attribute to its switch list. The list objects also carry the
        /// per-switch HasValue flags during one Parse.
        /// </summary>
        Dictionary<CommandSwitch, IEnumerable<Switch>> _commands;
        public bool CaseSensitive { get; set; }
        public bool DoubleHyphen { get; set; }


        public Parser(bool caseSensitive = false, bool doubleHyphen = true)
        {
            CaseSensitive = caseSensitive;
            DoubleHyphen = doubleHyphen;
        }


        string GetSwitchChars()
        {
            return DoubleHyphen ? "--" : "-";       
        }

        StringComparison GetStringComparison()
        {
            return CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        }

        /// <summary>
        /// Returns the property's Switch attribute after recording the property type on it, or null
        /// when there is none. HelpText reads that type to decide whether to show a value
        /// placeholder.
        /// </summary>
        Switch GetSwitch(PropertyInfo prop)
        {
            foreach (var attr in prop.GetCustomAttributes(true))
            {
                
                if (attr is Switch)
                {
                    var res = attr as Switch;
                    res.Type = prop.PropertyType;
                    return res;
                }
            }
            return null;
        }
        /// <summary>
        /// Yields one entry per public property, in reversed GetProperties order; matching and help
        /// both follow that order.
        /// </summary>
        private IEnumerable<Switch> GetSwitches(Type t)
        {
            foreach (var prop in t.GetProperties().Reverse())
            {
                yield return GetSwitch(prop);
            }
        }
        CommandSwitch GetCommand(PropertyInfo prop)
        {
            foreach (var attr in prop.GetCustomAttributes(true))
            {
                if (attr is CommandSwitch)
                {
                    return attr as CommandSwitch;
                }
            }
            return null;
        }
        Dictionary<CommandSwitch, IEnumerable<Switch>> GetCommands(object o)
        {
            var res = new Dictionary<CommandSwitch, IEnumerable<Switch>>();
            foreach (var prop in o.GetType().GetProperties())
            {
                var cm = GetCommand(prop);
                
                var t = prop.PropertyType;
                // ToList fixes one set of Switch objects. The HasValue flags set while parsing are
                // then read back from those same objects by the mandatory check.
                var switches = GetSwitches(t).ToList();
           
                res.Add(cm, switches);
            }
            return res;
        }
        // ReSharper disable once UnusedMethodReturnValue.Local
        public CommandSwitch ParseCommand(string command)
        {
            // Linear search that honours CaseSensitive; the first match wins, and no match throws
            // with a pointer to help.
            CommandSwitch res=null;
            foreach (var c in _commands.Keys)
            {
                if (command.Equals(c.Name, GetStringComparison()))
                {
                    res = c;
                    break;
                }
            }
            if (res == null)
            {
                // ReSharper disable once UseStringInterpolation
                throw new ParserException("Unknown command \"" + command + "\"\nSee " + AssemblyInfo.getExe() + " --? for help");
            }
            return res;
        }
        /// <summary>
        /// Returns the selected command's name. An empty argument list, or a help token in first
        /// position, prints the command list and throws ParserException with an empty message
        /// instead of returning.
        /// </summary>
        public string Parse(string[] args, object options)
        {

            _commands = GetCommands(options);

            if (args.Length == 0 || HelpText.IsHelp(args[0]))
            {
                Console.WriteLine(HelpText.GetHelpText(_commands.Keys));
                throw new ParserException("");
            }
            var command = ParseCommand(args[0]);

            // Replaces the command's property with a new instance created by
            // Activator.CreateInstance. The switches are then written into that instance, so its
            // type needs a public parameterless constructor.
            var switchesObject = SetCommandProperty(options, command);

            ParseSwitches(args, command, _commands[command], switchesObject);

            return command.Name;
        }
        private object SetCommandProperty(object o, CommandSwitch command)
        {

            foreach (var prop in o.GetType().GetProperties())
            {
                var cm = GetCommand(prop);

                if (cm.Name == command.Name)
                {
                    var switchesObject = Activator.CreateInstance(prop.PropertyType);
                    prop.SetValue(o, switchesObject, null);

                    return switchesObject;
                }
            }
            return null;
        }

        PropertyInfo GetPropertyFromSwitch(Switch sw,object o)
        {
            foreach (var prop in o.GetType().GetProperties())
            {
                var prop_sw = GetSwitch(prop);
                if (prop_sw.Name == sw.Name)
                {
                    return prop;
                }

            }
            return null;
        }

        /// <summary>
        /// Consumes one switch at args[index] and returns the index of the next unread token. A
        /// bool switch takes one token and a string switch takes two, so ["sign","--out","a.bin"]
        /// at index 1 returns 3. Other property types advance by one without setting a value. An
        /// unknown token, a repeated switch, or a string switch at the end throws.
        /// </summary>
        private int ParseCurrentSwitch(string[] args,int index, CommandSwitch command, IEnumerable<Switch> switches, object o)
        {
            bool found = false;
            foreach (var s in switches)
            {
                if (args[index].Equals(GetSwitchChars()+s.Name, GetStringComparison()))
                {
                    index++;
                    if (s.HasValue)
                    {
                        throw new ParserException("Switch " +s.Name + " was used twice");
                    }

                    var prop = GetPropertyFromSwitch(s, o);
                    if (prop.PropertyType == typeof(bool))
                    {
                        prop.SetValue(o, true, null);
                    } else if (prop.PropertyType == typeof(string))
                    {
                        if (args.Length <= index)
                        {
                            throw new ParserException("Switch " + s.Name + " found, but no value was given");
                        }
                        prop.SetValue(o, args[index], null);
                        index++;
                    }
                    // Marks the switch as seen, for both the duplicate check above and the
                    // mandatory check in ParseSwitches.
                    s.HasValue = true;
                    
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                throw new ParserException("Switch not recognized " + args[index]);
            }
            return index;
        }

        /// <summary>
        /// Tokens after the command start at index 1. A missing token there, or a help token,
        /// throws a ParserException whose message is this command's help text.
        /// </summary>
        private void ParseSwitches(string[] args, CommandSwitch command, IEnumerable<Switch> switches, object switchesObject)
        {
            int index = 1;
            if (args.Length == index || HelpText.IsHelp(args[index]))
            {
                throw new ParserException(HelpText.GetHelpText(command, switches));
            }
            int numMandatory = 0;
            foreach (var s in switches)
            {
                if (s.Mandatory)
                {
                    numMandatory++;
                }
            }
            // Quick lower bound of one token per mandatory switch: with two mandatory switches,
            // ["cmd","--a"] fails here because 1 < 2. String switches need two tokens, so passing
            // this check does not guarantee enough values.
            if (args.Length - index < numMandatory)
            {
                // ReSharper disable once UseStringInterpolation
                throw new ParserException("not enough arguments for command " + command.Name + "\nSee " + AssemblyInfo.getExe() +
                                          " " + command.Name + " help for help");
            }

            while (args.Length > index)
            {
                index = ParseCurrentSwitch(args, index, command, switches, switchesObject);
            }
            foreach (var s in switches)
            {
                if (s.Mandatory && !s.HasValue)
                {
                    throw new ParserException("Mandatory switch " + s.Name + " was not given");
                }
            }

        }
    }
}
