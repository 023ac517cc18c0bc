using System;
using System.Collections.Generic;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using Newtonsoft.Json.Linq;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// Script interpreter: runs script steps against a logical control gear, keeping the values
    /// it reads in a variable store.
    /// </summary>
    public interface IParser
    {
        void ParseScripts(IEnumerable<Script> scripts, IDynamicVariables variables, DaliParameterOperator parameterOperator,
            IDynamicVariables sharedVariables, IDaliEndpoint endpoint);

        // the value of one script argument, resolved against variables alone
        object ResolveValue(JToken argument, IDynamicVariables variables);
    }

    /// <summary>
    /// Each step is an array [name, args...]. An argument is a JSON integer or bool, or a string:
    /// "0x.." hex, a decimal number, true/false, a DALI command name, a parameter map name
    /// ("Name.DaliBank", "Name.DaliAddress") or a variable of the instance, tried in that order.
    /// Steps that read store their result under the name given as their last argument. An
    /// unknown step throws; the steps before it have already reached the gear.
    /// </summary>
    public class Parser : IParser
    {
        /// <summary>
        /// Runs the scripts in order. Hardware steps go to endpoint, or to the operator's endpoint
        /// when endpoint is null; memory steps go to the operator's tag memory when it has one.
        /// sharedVariables is not used.
        /// </summary>
        public void ParseScripts(IEnumerable<Script> scripts, IDynamicVariables variables, DaliParameterOperator parameterOperator,
            IDynamicVariables sharedVariables, IDaliEndpoint endpoint)
        {
            var context = new StepContext(variables, parameterOperator, endpoint ?? parameterOperator?.Endpoint);
            foreach (Script script in scripts)
            {
                if (script == null)
                {
                    continue;
                }
                foreach (JToken step in script.Operations)
                {
                    RunStep((JArray)step, context);
                }
            }
        }

        public object ResolveValue(JToken argument, IDynamicVariables variables)
        {
            return ResolveValue(argument, variables, null);
        }

        private void RunStep(JArray step, StepContext c)
        {
            string command = step[0].Value<string>();

            switch (command)
            {
                case "RemoveKey":
                    c.Variables.RemoveKey(Name(step, 1));
                    break;
                case "SendQuery":
                    c.Variables.SetValue(Name(step, 2), (long)c.Gear.SendQuery(c.Byte(step[1]), 16), true);
                    break;
                case "SendCommand":
                    c.Gear.SendCommand(c.Byte(step[1]), c.OptionalBool(step, 2));
                    break;
                case "SetDTR0":
                    c.Gear.SetDTR0(c.Byte(step[1]));
                    break;
                case "ReadMemory":
                    c.Variables.SetValue(Name(step, 3), (long)c.Memory.ReadMemory(c.Byte(step[1]), c.Byte(step[2])), true);
                    break;
                case "ReadMemory16":
                    c.Variables.SetValue(Name(step, 3), (long)c.Memory.ReadMemory16(c.Byte(step[1]), c.Byte(step[2])), true);
                    break;
                case "WriteMemory":
                    c.Memory.WriteMemory(c.Byte(step[1]), c.Byte(step[2]), c.Byte(step[3]));
                    break;
                case "WriteMemory16":
                    c.Memory.WriteMemory16(c.Byte(step[1]), c.Byte(step[2]), c.UInt16(step[3]));
                    break;
                // ["GetBit", byte, bit (0-7), result name]: true when the bit is set
                case "GetBit":
                    {
                        byte value = c.Byte(step[1]);
                        byte bit = c.Byte(step[2]);
                        c.Variables.SetValue(Name(step, 3), (value & (1 << bit)) != 0, true);
                        break;
                    }
                // ["SetBit", variable, bit (0-7), bool]: sets or clears the bit in the variable
                case "SetBit":
                    {
                        byte value = c.Byte(step[1]);
                        byte bit = c.Byte(step[2]);
                        if (c.Bool(step[3]))
                        {
                            value |= (byte)(1 << bit);
                        }
                        else
                        {
                            value &= (byte)~(1 << bit);
                        }
                        c.Variables.SetValue(Name(step, 1), (long)value, true);
                        break;
                    }
                default:
                    throw new Exception("Script has an unknown command " + command);
            }
        }

        private static string Name(JArray step, int index)
        {
            return step[index].Value<string>();
        }

        /// <summary>
        /// Resolves a step argument (see the class summary).
        /// </summary>
        public static object ResolveValue(JToken token, IDynamicVariables variables, DaliParameterOperator parameterOperator)
        {
            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.String:
                    break;
                default:
                    throw new Exception("Script argument of unsupported type: " + token);
            }

            string text = token.Value<string>();
            object literal = InstanceConfig.ParseLiteral(text);
            if (literal != null)
            {
                return literal;
            }
            byte? command = DaliCommandConstants.GetCommandByName(text);
            if (command != null)
            {
                return (long)command.Value;
            }
            if (parameterOperator != null && parameterOperator.TryGetMapValue(text, out long mapValue))
            {
                return mapValue;
            }
            object value = variables?.GetValueNoThrow(text, true);
            if (value == null)
            {
                throw new Exception("Get Value failed: " + text);
            }
            return value;
        }

        private class StepContext
        {
            public StepContext(IDynamicVariables variables, DaliParameterOperator op, IDaliEndpoint gear)
            {
                Variables = variables;
                Operator = op;
                this.gear = gear;
            }

            private readonly IDaliEndpoint gear;

            public IDynamicVariables Variables { get; }
            public DaliParameterOperator Operator { get; }

            // the tag memory when the scripts run on a tag, else the gear's memory banks
            public IMemoryBanks Memory => (IMemoryBanks)Operator?.NfcBuffer ?? Gear;

            public IDaliEndpoint Gear
            {
                get
                {
                    if (gear == null)
                    {
                        throw new InvalidOperationException("Script step needs a DALI endpoint, but none was given");
                    }
                    return gear;
                }
            }

            public object Resolve(JToken token)
            {
                return ResolveValue(token, Variables, Operator);
            }

            public byte Byte(JToken token)
            {
                long value = Convert.ToInt64(Resolve(token));
                if (value < 0 || value > 255)
                {
                    throw new Exception("Byte out of range: " + token);
                }
                return (byte)value;
            }

            public ushort UInt16(JToken token)
            {
                long value = Convert.ToInt64(Resolve(token));
                if (value < 0 || value > 65535)
                {
                    throw new Exception("UInt16 out of range: " + token);
                }
                return (ushort)value;
            }

            public bool Bool(JToken token)
            {
                object value = Resolve(token);
                if (value is bool b)
                {
                    return b;
                }
                throw new Exception("Not a boolean: " + token);
            }

            // an absent optional boolean argument is false
            public bool OptionalBool(JArray step, int index)
            {
                if (step.Count > index)
                {
                    return Bool(step[index]);
                }
                return false;
            }
        }
    }
}
