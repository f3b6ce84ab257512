// Stand-in for the model-language plug-in: reads the small subset of the Modest language that
// examples/walk.modest shows into a model that the simulation stand-in runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Modest.Modularity;
using Modest.Simulation;
using Expression = System.Func<object[], object>;
using Assignment = (int Slot, System.Func<object[], object> Value);

namespace Modest.Language
{
    [Guid("9c3b7d52-1e4a-4f86-a0d2-6b8e5f1c7a34")]
    public class ModestToolchain : IInputToolchain
    {
        public string Name
        {
            get { return "Modest"; }
        }

        public string FileExtension
        {
            get { return ".modest"; }
        }

        /// <summary>
        /// The language has no input parameters.
        /// </summary>
        public IParameterObject GetDefaultInputParameters()
        {
            return null;
        }

        /// <summary>
        /// Reads the files as one text; a syntax error is reported with its file and line.
        /// </summary>
        public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> names, OperationState operationState, IErrorHandler errors)
        {
            operationState.Status = "Reading model...";
            var files = names.ToArray();
            var texts = streams.Select(stream => new StreamReader(stream).ReadToEnd()).ToArray();
            try
            {
                var model = new ModestModel(files[0], string.Join("\n", texts));
                operationState.Progress = 1;
                return model;
            }
            catch (ModelException e)
            {
                var file = 0;
                var line = e.Line;
                var lineCounts = texts.Select(text => text.Count(c => c == '\n') + 1).ToArray();
                while (file < texts.Length - 1 && line > lineCounts[file])
                    line -= lineCounts[file++];
                errors.ReportError(files[file] + ":" + line + ": " + e.Message);
                return null;
            }
        }
    }

    public sealed class ModelException : Exception
    {
        private readonly int line;

        public ModelException(int line, string message)
            : base(message)
        {
            this.line = line;
        }

        public int Line
        {
            get { return line; }
        }
    }

    /// <summary>
    /// A parsed model. Expressions are functions of a state, which holds one value per constant and
    /// variable in the order of their declarations.
    /// </summary>
    public sealed class ModestModel : ISimulationModel
    {
        private static readonly Regex tokenPattern = new Regex(@"//[^\n]*|\s+|\{=|=\}|::|<>|<=|>=|==|!=|&&|\|\||[A-Za-z_]\w*|\d+(\.\d+)?|\S");
        private static readonly string[][] binaryOperators = { new[] { "||" }, new[] { "&&" }, new[] { "==", "!=", "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/", "%" } };
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type> { { "int", typeof(int) }, { "real", typeof(double) }, { "bool", typeof(bool) } };

        private readonly string originalDocument;
        private readonly List<(string Text, int Line)> tokens = new List<(string Text, int Line)>();
        private int position;
        private readonly Dictionary<string, int> slots = new Dictionary<string, int>();
        private readonly Dictionary<string, Type> openConstants = new Dictionary<string, Type>();
        private readonly Dictionary<string, int> variables = new Dictionary<string, int>();
        private readonly List<(string Name, Type Type, Expression Value)> declarations = new List<(string, Type, Expression)>();
        private readonly List<string> properties = new List<string>();
        private readonly List<Expression> propertyExpressions = new List<Expression>();
        private readonly List<(Expression Guard, string Action, List<(Expression Weight, List<Assignment> Assignments)> Branches)> alternatives = new List<(Expression, string, List<(Expression, List<Assignment>)>)>();

        public ModestModel(string originalDocument, string text)
        {
            this.originalDocument = originalDocument;
            var line = 1;
            var last = 0;
            foreach (Match match in tokenPattern.Matches(text))
            {
                line += text.Substring(last, match.Index - last).Count(c => c == '\n');
                last = match.Index;
                if (!char.IsWhiteSpace(match.Value[0]) && !match.Value.StartsWith("//"))
                    tokens.Add((match.Value, line));
            }
            tokens.Add(("end of input", line));
            while (position < tokens.Count - 1)
                ParseDeclaration();
        }

        public string OriginalDocument
        {
            get { return originalDocument; }
        }

        public IDictionary<string, Type> OpenConstants
        {
            get { return openConstants; }
        }

        public IDictionary<string, int> Variables
        {
            get { return variables; }
        }

        public IList<string> Properties
        {
            get { return properties; }
        }

        public object[] GetInitialState(IDictionary<string, object> constants)
        {
            var state = new object[declarations.Count];
            for (var i = 0; i < state.Length; i++)
                state[i] = declarations[i].Value == null ? constants[declarations[i].Name] : Convert.ChangeType(declarations[i].Value(state), declarations[i].Type, CultureInfo.InvariantCulture);
            return state;
        }

        public bool Holds(int property, object[] state)
        {
            return (bool)propertyExpressions[property](state);
        }

        public IList<(string Action, (double Weight, object[] Target)[] Branches)> GetAlternatives(object[] state)
        {
            return alternatives.Where(alternative => alternative.Guard == null || (bool)alternative.Guard(state))
                               .Select(alternative => (alternative.Action, alternative.Branches.Select(branch => (Convert.ToDouble(branch.Weight(state)), Apply(branch.Assignments, state))).ToArray()))
                               .ToList();
        }

        /// <summary>
        /// The state after assignments that all read the state before them.
        /// </summary>
        private object[] Apply(List<Assignment> assignments, object[] state)
        {
            var target = (object[])state.Clone();
            foreach (var assignment in assignments)
                target[assignment.Slot] = Convert.ChangeType(assignment.Value(state), declarations[assignment.Slot].Type, CultureInfo.InvariantCulture);
            return target;
        }

        private string Peek
        {
            get { return tokens[position].Text; }
        }

        private string Next()
        {
            return tokens[position++].Text;
        }

        private ModelException Error(string message)
        {
            return new ModelException(tokens[position].Line, message);
        }

        private void Expect(string text)
        {
            if (Peek != text)
                throw Error("\"" + text + "\" expected instead of \"" + Peek + "\".");
            Next();
        }

        private string ExpectName()
        {
            if (!char.IsLetter(Peek[0]) && Peek[0] != '_' || Peek == "end of input")
                throw Error("Name expected instead of \"" + Peek + "\".");
            return Next();
        }

        private void ParseDeclaration()
        {
            if (Peek == "do")
            {
                Next();
                Expect("{");
                while (Peek == "::")
                {
                    Next();
                    ParseAlternative();
                }
                Expect("}");
                return;
            }
            if (Peek == "property")
            {
                Next();
                properties.Add(ExpectName());
                Expect("=");
                if (Peek != "Pmin" && Peek != "Pmax")
                    throw Error("Pmin or Pmax expected.");
                Next();
                Expect("(");
                Expect("<>");
                propertyExpressions.Add(ParseExpression(0));
                Expect(")");
                Expect(";");
                return;
            }
            var constant = Peek == "const";
            if (constant)
                Next();
            Type type;
            if (!types.TryGetValue(Next(), out type))
            {
                position--;
                throw Error("Declaration expected instead of \"" + Peek + "\".");
            }
            var name = ExpectName();
            if (slots.ContainsKey(name))
                throw Error("\"" + name + "\" is declared twice.");
            Expression value = null;
            if (!constant || Peek == "=")
            {
                Expect("=");
                value = ParseExpression(0);
            }
            Expect(";");
            slots[name] = declarations.Count;
            if (value == null)
                openConstants[name] = type;
            if (!constant)
                variables[name] = declarations.Count;
            declarations.Add((name, type, value));
        }

        private void ParseAlternative()
        {
            Expression guard = null;
            if (Peek == "when")
            {
                Next();
                Expect("(");
                guard = ParseExpression(0);
                Expect(")");
            }
            var action = Peek != "palt" && Peek != "{=" ? ExpectName() : "tau";
            var branches = new List<(Expression, List<Assignment>)>();
            if (Peek == "palt")
            {
                Next();
                Expect("{");
                while (Peek == ":")
                {
                    Next();
                    var weight = ParseExpression(0);
                    Expect(":");
                    branches.Add((weight, ParseAssignments()));
                }
                Expect("}");
            }
            else
                branches.Add((state => 1.0, ParseAssignments()));
            alternatives.Add((guard, action, branches));
        }

        private List<Assignment> ParseAssignments()
        {
            var assignments = new List<Assignment>();
            Expect("{=");
            while (Peek != "=}")
            {
                if (assignments.Count > 0)
                    Expect(",");
                var name = ExpectName();
                if (!variables.ContainsKey(name))
                    throw Error("\"" + name + "\" is no variable.");
                Expect("=");
                assignments.Add((variables[name], ParseExpression(0)));
            }
            Next();
            return assignments;
        }

        /// <summary>
        /// Parses the operators of the given precedence level and those that bind more tightly.
        /// </summary>
        private Expression ParseExpression(int level)
        {
            if (level == binaryOperators.Length)
                return ParseUnary();
            var left = ParseExpression(level + 1);
            while (binaryOperators[level].Contains(Peek))
            {
                var operation = Next();
                var first = left;
                var second = ParseExpression(level + 1);
                left = state => Evaluate(operation, first(state), second(state));
            }
            return left;
        }

        private Expression ParseUnary()
        {
            if (Peek == "-" || Peek == "!")
            {
                var operation = Next();
                var operand = ParseUnary();
                if (operation == "!")
                    return state => !(bool)operand(state);
                return state => operand(state) is int value ? -value : (object)(-Convert.ToDouble(operand(state)));
            }
            if (Peek == "(")
            {
                Next();
                var inner = ParseExpression(0);
                Expect(")");
                return inner;
            }
            if (char.IsDigit(Peek[0]))
            {
                var literal = Next();
                object number = literal.Contains('.') ? double.Parse(literal, CultureInfo.InvariantCulture) : int.Parse(literal, CultureInfo.InvariantCulture);
                return state => number;
            }
            if (Peek == "true" || Peek == "false")
            {
                object truth = Next() == "true";
                return state => truth;
            }
            var name = ExpectName();
            int slot;
            if (!slots.TryGetValue(name, out slot))
            {
                position--;
                throw Error("Unknown name \"" + name + "\".");
            }
            return state => state[slot];
        }

        private static object Evaluate(string operation, object first, object second)
        {
            if (operation == "&&")
                return (bool)first && (bool)second;
            if (operation == "||")
                return (bool)first || (bool)second;
            if (first is bool)
                return operation == "==" ? first.Equals(second) : !first.Equals(second);
            if (first is int x && second is int y && "+-*%".Contains(operation))
                return operation == "+" ? x + y : operation == "-" ? x - y : operation == "*" ? x * y : x % y;
            var u = Convert.ToDouble(first);
            var v = Convert.ToDouble(second);
            switch (operation)
            {
                case "+": return u + v;
                case "-": return u - v;
                case "*": return u * v;
                case "/": return u / v;
                case "%": return u % v;
                case "<": return u < v;
                case "<=": return u <= v;
                case ">": return u > v;
                case ">=": return u >= v;
                case "==": return u == v;
                default: return u != v;
            }
        }
    }
}
