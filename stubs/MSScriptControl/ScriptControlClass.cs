// Stand-in for the MSScriptControl COM component, which runs VBScript through COM on Windows
// only; no served package runs VBScript. AddCode runs the script's statements at once, as
// VBScript runs global code. A statement is a call of a public method of an object added with
// AddObject, such as  SetSkip True,  SetTIField "TITLE", GetDsField("title")  or
// Call SetSkip(True) , whose arguments are string literals, True, False or such calls; ' starts
// a comment. Anything else is a script error: Error holds its line, column and description, and
// AddCode throws, as the real control does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MSScriptControl
{
    public class ScriptControlClass
    {
        private readonly List<object> _globalObjects = new List<object>();
        private string _language;

        public string Language
        {
            get { return _language; }
            set
            {
                // Only VBScript is accepted in this stub; the real control also accepts JScript.
                if (!string.Equals(value, "VBScript", StringComparison.OrdinalIgnoreCase))
                {
                    throw new COMException("Language not supported: " + value);
                }
                _language = value;
            }
        }

        /// <summary>
        /// The last script error, or null when the last script ran without one.
        /// </summary>
        public Error Error { get; private set; }

        /// <summary>
        /// With addMembers, the object's public methods become callable by their bare names.
        /// </summary>
        public void AddObject(string name, object obj, bool addMembers)
        {
            // The name is ignored. The real control makes the object reachable in script by that
            // name, while here its methods are reachable only by their bare names, and only when
            // addMembers is set.
            _globalObjects.Remove(obj);
            if (addMembers)
            {
                _globalObjects.Add(obj);
            }
        }

        public void AddCode(string code)
        {
            Error = null;
            if (_language == null)
            {
                throw new COMException("No script language set.");
            }

            string[] lines = code.Replace("\r\n", "\n").Split('\n');
            for (int line = 0; line < lines.Length; line++)
            {
                var parser = new StatementParser(lines[line], this);
                try
                {
                    parser.RunStatement();
                }
                catch (ScriptException e)
                {
                    Error = new Error(line + 1, parser.Position, e.Message);
                    throw new COMException(e.Message);
                }
            }
        }

        private object Call(string name, List<object> arguments)
        {
            foreach (object candidate in _globalObjects)
            {
                MethodInfo method = candidate.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                                         && m.GetParameters().Length == arguments.Count);
                if (method == null)
                {
                    continue;
                }

                object[] values = method.GetParameters()
                    .Select((parameter, index) => ConvertArgument(arguments[index], parameter.ParameterType))
                    .ToArray();
                try
                {
                    return method.Invoke(candidate, values);
                }
                catch (TargetInvocationException e)
                {
                    throw new ScriptException(e.InnerException.Message);
                }
            }
            throw new ScriptException("Object doesn't support this property or method: '" + name + "'");
        }

        private static object ConvertArgument(object value, Type type)
        {
            if (type == typeof(bool))
            {
                if (value is bool)
                {
                    return value;
                }
                bool flag;
                if (value is string && bool.TryParse((string)value, out flag))
                {
                    return flag;
                }
                throw new ScriptException("Type mismatch: '" + value + "'");
            }
            if (type == typeof(string))
            {
                return value is bool ? ((bool)value ? "True" : "False") : (string)value;
            }
            return value;
        }

        private class ScriptException : Exception
        {
            public ScriptException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Reads and runs one line: a statement, a call, a literal or True or False; the column
        /// of an error is Position.
        /// </summary>
        private class StatementParser
        {
            private readonly string _text;
            private readonly ScriptControlClass _control;
            private int _index;

            public StatementParser(string text, ScriptControlClass control)
            {
                _text = text;
                _control = control;
            }

            public int Position
            {
                get { return _index + 1; }
            }

            public void RunStatement()
            {
                SkipSpaces();
                if (AtEnd())
                {
                    return;
                }

                bool isCall = false;
                string name = ReadName();
                if (string.Equals(name, "Call", StringComparison.OrdinalIgnoreCase))
                {
                    isCall = true;
                    SkipSpaces();
                    name = ReadName();
                }

                var arguments = new List<object>();
                SkipSpaces();
                if (isCall || Peek() == '(')
                {
                    if (!AtEnd())
                    {
                        arguments = ReadParenthesizedArguments();
                    }
                }
                else if (!AtEnd())
                {
                    arguments = ReadArguments();
                }

                SkipSpaces();
                if (!AtEnd())
                {
                    throw new ScriptException("Expected end of statement");
                }
                _control.Call(name, arguments);
            }

            private List<object> ReadArguments()
            {
                var arguments = new List<object> { ReadExpression() };
                SkipSpaces();
                while (Peek() == ',')
                {
                    _index++;
                    arguments.Add(ReadExpression());
                    SkipSpaces();
                }
                return arguments;
            }

            private List<object> ReadParenthesizedArguments()
            {
                Expect('(');
                SkipSpaces();
                var arguments = new List<object>();
                if (Peek() != ')')
                {
                    arguments = ReadArguments();
                }
                Expect(')');
                return arguments;
            }

            private object ReadExpression()
            {
                SkipSpaces();
                if (Peek() == '"')
                {
                    return ReadString();
                }

                string name = ReadName();
                if (string.Equals(name, "True", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (string.Equals(name, "False", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                SkipSpaces();
                return _control.Call(name, Peek() == '(' ? ReadParenthesizedArguments() : new List<object>());
            }

            private string ReadString()
            {
                _index++;
                var value = new System.Text.StringBuilder();
                while (_index < _text.Length)
                {
                    char c = _text[_index++];
                    if (c != '"')
                    {
                        value.Append(c);
                    }
                    else if (_index < _text.Length && _text[_index] == '"')
                    {
                        value.Append('"');
                        _index++;
                    }
                    else
                    {
                        return value.ToString();
                    }
                }
                throw new ScriptException("Unterminated string constant");
            }

            private string ReadName()
            {
                int start = _index;
                while (_index < _text.Length && (char.IsLetterOrDigit(_text[_index]) || _text[_index] == '_'))
                {
                    _index++;
                }
                if (start == _index || !char.IsLetter(_text[start]))
                {
                    _index = start;
                    throw new ScriptException("Syntax error");
                }
                return _text.Substring(start, _index - start);
            }

            private void Expect(char expected)
            {
                SkipSpaces();
                if (Peek() != expected)
                {
                    throw new ScriptException("Expected '" + expected + "'");
                }
                _index++;
            }

            private void SkipSpaces()
            {
                while (_index < _text.Length && (_text[_index] == ' ' || _text[_index] == '\t'))
                {
                    _index++;
                }
            }

            private bool AtEnd()
            {
                return _index >= _text.Length || _text[_index] == '\'';
            }

            private char Peek()
            {
                return AtEnd() ? '\0' : _text[_index];
            }
        }
    }

    /// <summary>
    /// Where a script failed and why.
    /// </summary>
    public class Error
    {
        public Error(int line, int column, string description)
        {
            Line = line;
            Column = column;
            Description = description;
        }

        public int Line { get; private set; }
        public int Column { get; private set; }
        public string Description { get; private set; }
    }
}
