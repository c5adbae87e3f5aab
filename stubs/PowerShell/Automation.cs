// Stand-in for Windows PowerShell's System.Management.Automation: only the types and members that
// the project's cmdlets use. Host.cs runs the cmdlets with them.
using System.Collections;
using System.Security;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs a cmdlet's BeginProcessing and ProcessRecord through Begin and Process, hands
    /// WriteObject output to the Output delegate, and answers ShouldProcess from the WhatIf and
    /// Confirm flags and a console prompt.
    /// </summary>
    public abstract class Cmdlet
    {
        internal Action<object> Output { get; set; }

        internal string CommandName { get; set; }

        internal bool WhatIf { get; set; }

        internal bool Confirm { get; set; }

        public string ParameterSetName { get; internal set; }

        protected virtual void BeginProcessing()
        {
        }

        protected virtual void ProcessRecord()
        {
        }

        internal void Begin()
        {
            BeginProcessing();
        }

        internal void Process()
        {
            ProcessRecord();
        }

        public void WriteObject(object sendToPipeline)
        {
            Output(sendToPipeline);
        }

        public void WriteObject(object sendToPipeline, bool enumerateCollection)
        {
            if (enumerateCollection && sendToPipeline is IEnumerable items && !(sendToPipeline is string))
            {
                foreach (var item in items)
                {
                    Output(item);
                }
            }
            else
            {
                Output(sendToPipeline);
            }
        }

        public bool ShouldProcess(string target)
        {
            var action = String.Format("Performing the operation \"{0}\" on target \"{1}\".", CommandName, target);
            if (WhatIf)
            {
                Console.WriteLine("What if: " + action);
                return false;
            }
            // Only -Confirm brings a prompt here; PowerShell also prompts when the cmdlet's
            // ConfirmImpact reaches $ConfirmPreference, and its prompt also offers Yes to All, No
            // to All and Suspend.
            return !Confirm || ShouldContinue("Are you sure you want to perform this action?\n" + action, "Confirm");
        }

        public bool ShouldContinue(string query, string caption)
        {
            Console.WriteLine(caption);
            Console.WriteLine(query);
            Console.Write("[Y] Yes  [N] No  (default is \"Y\"): ");
            var answer = Console.ReadLine();
            return answer != null && (answer.Trim().Length == 0 || answer.Trim().StartsWith("Y", StringComparison.OrdinalIgnoreCase));
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; }

        public string NounName { get; }

        public bool SupportsShouldProcess { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        internal const string AllParameterSets = "__AllParameterSets";

        public bool Mandatory { get; set; }

        public string ParameterSetName { get; set; } = AllParameterSets;

        public int Position { get; set; } = Int32.MinValue;

        public bool ValueFromPipelineByPropertyName { get; set; }
    }

    public abstract class ValidateArgumentsAttribute : Attribute
    {
        /// <summary>
        /// Gives the reason the argument is refused, or null when it is accepted.
        /// </summary>
        internal abstract string Validate(object argument);
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValidateNotNullAttribute : ValidateArgumentsAttribute
    {
        internal override string Validate(object argument)
        {
            return argument == null ? "The argument is null. Provide a valid value for the argument, and then try running the command again." : null;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValidateNotNullOrEmptyAttribute : ValidateArgumentsAttribute
    {
        internal override string Validate(object argument)
        {
            // Only null and the empty string are refused here; PowerShell's ValidateNotNullOrEmpty
            // also refuses empty collections and collections holding null or empty elements.
            return argument == null || (argument is string text && text.Length == 0)
                ? "The argument is null or empty. Provide an argument that is not null or empty, and then try the command again."
                : null;
        }
    }

    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent)
        {
            IsPresent = isPresent;
        }

        public bool IsPresent { get; }

        public static implicit operator bool(SwitchParameter switchParameter)
        {
            return switchParameter.IsPresent;
        }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public SecureString Password { get; }
    }

    public class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message)
            : base(message)
        {
        }
    }

    public static class VerbsCommon
    {
        public const string Get = "Get";
        public const string New = "New";
        public const string Remove = "Remove";
    }
}
