// Stand-in for Windows PowerShell's console host, run with Mono:
//   mono PowerShell.exe <module.dll> "<command> [| <command>]"
// It loads the module assembly, runs one command or two joined by '|' (the first one's output is
// bound by property name to the second one's ValueFromPipelineByPropertyName parameters), binds
// named parameters, switches and positional values, picks the parameter set from what is bound,
// enforces Mandatory and the Validate attributes, supports -WhatIf and -Confirm, and asks on the
// console for confirmations and for the password of a -Credential user. Each output object is
// printed as "Name : Value" lines; a failure ends with its message on stderr and exit code 1.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;

namespace System.Management.Automation
{
    /// <summary>
    /// Main keys the module's cmdlet types by Verb-Noun, splits the line with Split and runs each
    /// command through Run, giving it the previous command's collected output as input and Print as
    /// the last command's sink. Run binds named, switch and positional words, fixes the parameter
    /// set before Bind converts and validates values, then checks mandatory parameters once without
    /// input or once per piped object.
    /// </summary>
    public static class Host
    {
        public static int Main(string[] args)
        {
            try
            {
                var cmdlets = Assembly.LoadFrom(args[0]).GetTypes()
                    .Where(t => t.GetCustomAttribute<CmdletAttribute>() != null)
                    .ToDictionary(t => t.GetCustomAttribute<CmdletAttribute>().VerbName + "-" + t.GetCustomAttribute<CmdletAttribute>().NounName,
                        StringComparer.OrdinalIgnoreCase);
                var commands = Split(String.Join(" ", args.Skip(1)));

                List<object> input = null;
                for (int i = 0; i < commands.Count; i++)
                {
                    var output = new List<object>();
                    Type cmdletType;
                    if (commands[i].Count == 0 || !cmdlets.TryGetValue(commands[i][0], out cmdletType))
                    {
                        throw new InvalidOperationException(String.Format("The term '{0}' is not recognized as the name of a cmdlet.", commands[i].FirstOrDefault()));
                    }
                    // The first command runs to its end and its output is collected before the
                    // second starts, whereas PowerShell streams each object to the next command as
                    // it is written.
                    Run(cmdletType, commands[i], input, i == commands.Count - 1 ? (Action<object>)Print : output.Add);
                    input = output;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static void Run(Type cmdletType, List<string> command, List<object> input, Action<object> output)
        {
            var cmdlet = (Cmdlet)Activator.CreateInstance(cmdletType);
            cmdlet.CommandName = command[0];
            cmdlet.Output = output;
            var supportsShouldProcess = cmdletType.GetCustomAttribute<CmdletAttribute>().SupportsShouldProcess;
            var parameters = cmdletType.GetProperties().Where(p => p.GetCustomAttributes<ParameterAttribute>().Any()).ToList();
            var bound = new Dictionary<PropertyInfo, object>();
            var positional = new List<string>();

            for (int i = 1; i < command.Count; i++)
            {
                if (!command[i].StartsWith("-") || command[i].Length < 2)
                {
                    positional.Add(command[i]);
                    continue;
                }
                var name = command[i].Substring(1);
                if (supportsShouldProcess && name.Equals("WhatIf", StringComparison.OrdinalIgnoreCase))
                {
                    cmdlet.WhatIf = true;
                    continue;
                }
                if (supportsShouldProcess && name.Equals("Confirm", StringComparison.OrdinalIgnoreCase))
                {
                    cmdlet.Confirm = true;
                    continue;
                }
                // Names must be given in full here; PowerShell also accepts any unambiguous prefix
                // and the -Name:value form.
                var parameter = parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                {
                    throw new ArgumentException(String.Format("A parameter cannot be found that matches parameter name '{0}'.", name));
                }
                if (parameter.PropertyType == typeof(SwitchParameter))
                {
                    bound[parameter] = new SwitchParameter(true);
                }
                else if (++i < command.Count)
                {
                    bound[parameter] = command[i];
                }
                else
                {
                    throw new ArgumentException(String.Format("Missing an argument for parameter '{0}'.", parameter.Name));
                }
            }

            var byPosition = parameters.Where(p => !bound.ContainsKey(p))
                .Select(p => new { Property = p, p.GetCustomAttributes<ParameterAttribute>().First().Position })
                .Where(p => p.Position >= 0).OrderBy(p => p.Position).ToList();
            if (positional.Count > byPosition.Count)
            {
                throw new ArgumentException(String.Format("A positional parameter cannot be found that accepts argument '{0}'.", positional[byPosition.Count]));
            }
            for (int i = 0; i < positional.Count; i++)
            {
                bound[byPosition[i].Property] = positional[i];
            }

            cmdlet.ParameterSetName = ChooseParameterSet(parameters, bound.Keys, input != null);
            var active = parameters.Where(p => InSet(p, cmdlet.ParameterSetName)).ToList();
            foreach (var parameter in bound.Keys)
            {
                Bind(cmdlet, parameter, bound[parameter]);
            }

            if (input == null)
            {
                CheckMandatory(active, bound.Keys, cmdlet.ParameterSetName);
                cmdlet.Begin();
                cmdlet.Process();
                return;
            }

            cmdlet.Begin();
            foreach (var item in input)
            {
                // Piped objects bind only by property name here, matched with case-sensitive
                // GetProperty; PowerShell matches names without regard to case and also binds
                // whole objects to ValueFromPipeline parameters.
                var fromPipeline = active.Where(p => !bound.ContainsKey(p) && Attributes(p, cmdlet.ParameterSetName).Any(a => a.ValueFromPipelineByPropertyName))
                    .Where(p => item.GetType().GetProperty(p.Name) != null).ToList();
                foreach (var parameter in fromPipeline)
                {
                    Bind(cmdlet, parameter, item.GetType().GetProperty(parameter.Name).GetValue(item));
                }
                CheckMandatory(active, bound.Keys.Concat(fromPipeline), cmdlet.ParameterSetName);
                cmdlet.Process();
            }
        }

        private static string ChooseParameterSet(List<PropertyInfo> parameters, IEnumerable<PropertyInfo> bound, bool pipeline)
        {
            var sets = parameters.SelectMany(p => p.GetCustomAttributes<ParameterAttribute>()).Select(a => a.ParameterSetName)
                .Where(s => s != ParameterAttribute.AllParameterSets).Distinct().ToList();
            if (sets.Count == 0)
            {
                return ParameterAttribute.AllParameterSets;
            }
            var candidates = sets.Where(s => bound.All(p => InSet(p, s))).ToList();
            if (candidates.Count > 1)
            {
                // Where more than one set takes what is bound, the set whose mandatory parameters
                // are all given is meant.
                candidates = candidates.Where(s => parameters.Where(p => Attributes(p, s).Any(a => a.Mandatory))
                    .All(p => bound.Contains(p) || (pipeline && Attributes(p, s).Any(a => a.ValueFromPipelineByPropertyName)))).ToList();
            }
            if (candidates.Count != 1)
            {
                throw new ArgumentException("Parameter set cannot be resolved using the specified named parameters.");
            }
            return candidates[0];
        }

        private static IEnumerable<ParameterAttribute> Attributes(PropertyInfo parameter, string parameterSet)
        {
            return parameter.GetCustomAttributes<ParameterAttribute>()
                .Where(a => a.ParameterSetName == parameterSet || a.ParameterSetName == ParameterAttribute.AllParameterSets);
        }

        private static bool InSet(PropertyInfo parameter, string parameterSet)
        {
            return Attributes(parameter, parameterSet).Any();
        }

        private static void CheckMandatory(List<PropertyInfo> active, IEnumerable<PropertyInfo> bound, string parameterSet)
        {
            var missing = active.Where(p => Attributes(p, parameterSet).Any(a => a.Mandatory)).Except(bound).Select(p => p.Name).ToList();
            if (missing.Count > 0)
            {
                throw new ArgumentException("Cannot process command because of one or more missing mandatory parameters: " + String.Join(" ", missing) + ".");
            }
        }

        private static void Bind(Cmdlet cmdlet, PropertyInfo parameter, object value)
        {
            if (parameter.PropertyType == typeof(PSCredential) && value is string userName)
            {
                Console.Write("Password for user {0}: ", userName);
                var password = new SecureString();
                // The password is read as a plain echoed line; PowerShell's console prompt for a
                // credential hides the typed characters.
                foreach (var c in Console.ReadLine() ?? String.Empty)
                {
                    password.AppendChar(c);
                }
                value = new PSCredential(userName, password);
            }
            else if (value != null && !parameter.PropertyType.IsInstanceOfType(value))
            {
                value = Convert.ChangeType(value, parameter.PropertyType);
            }

            foreach (var validation in parameter.GetCustomAttributes<ValidateArgumentsAttribute>())
            {
                var error = validation.Validate(value);
                if (error != null)
                {
                    throw new ArgumentException(String.Format("Cannot validate argument on parameter '{0}'. {1}", parameter.Name, error));
                }
            }
            parameter.SetValue(cmdlet, value);
        }

        private static void Print(object item)
        {
            // Every object is printed as a list of all its properties; PowerShell's default
            // formatting uses format views and shows objects with up to four properties as a
            // table.
            var properties = item.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).ToList();
            if (properties.Count == 0)
            {
                Console.WriteLine(item);
                return;
            }
            var width = properties.Max(p => p.Name.Length);
            foreach (var property in properties)
            {
                Console.WriteLine("{0} : {1}", property.Name.PadRight(width), property.GetValue(item));
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Splits a command line into commands at '|' and each command into words; quotes (' or ")
        /// keep spaces inside a word and can give an empty word.
        /// </summary>
        private static List<List<string>> Split(string commandLine)
        {
            var commands = new List<List<string>> { new List<string>() };
            var word = new StringBuilder();
            bool inWord = false;
            char quote = '\0';
            foreach (var c in commandLine + " ")
            {
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    else
                    {
                        word.Append(c);
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    inWord = true;
                }
                else if (Char.IsWhiteSpace(c) || c == '|')
                {
                    if (inWord)
                    {
                        commands[commands.Count - 1].Add(word.ToString());
                        word.Clear();
                        inWord = false;
                    }
                    if (c == '|')
                    {
                        commands.Add(new List<string>());
                    }
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            return commands;
        }
    }
}
