// The library's example: opens the bus interface on the serial port named on the command line
// (optionally with its speed), prints every event the library raises with its arguments, and
// calls the public methods of BBusComunication named on the lines of standard input, printing
// what each returns. Example input line: SwitchOutput 300 1 1
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Drarerio.BBus.Core;

/// <summary>
/// Subscribes a printer to every event before opening the port, so events raised while opening are
/// shown too. It then opens the port if one is named and makes one reflective call per input line
/// until standard input ends.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var bus = new BBusComunication();
        foreach (EventInfo info in typeof(BBusComunication).GetEvents())
        {
            // Builds one expression parameter per parameter of the delegate's Invoke method, so
            // one handler shape fits every event's delegate type.
            var parameters = info.EventHandlerType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            // Boxes each argument into an object array with Expression.Convert, so value-type
            // arguments also reach Print through its single signature.
            var values = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            // GetMethod with only a name searches public methods, so Print has to stay public to
            // be found here.
            var call = Expression.Call(typeof(Program).GetMethod(nameof(Print)), Expression.Constant(info.Name), values);
            // AddEventHandler needs a delegate of the event's exact type, so the lambda is
            // compiled with info.EventHandlerType rather than a generic Action.
            info.AddEventHandler(bus, Expression.Lambda(info.EventHandlerType, call, parameters).Compile());
        }
        if (args.Length > 0)
        {
            // Without a second argument the speed is 9600, which OpenComunication treats as the
            // BBus kind. A non-numeric speed makes int.Parse throw before any input is read.
            int speed = args.Length > 1 ? int.Parse(args[1]) : 9600;
            Console.WriteLine("OpenComunication -> " + bus.OpenComunication(args[0], speed));
        }
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Only spaces separate words, and empty entries are dropped, so repeated spaces are
            // harmless but tabs stay inside a word.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            // Matches on name and parameter count only. GetMethods returns methods in no set
            // order, so of two overloads with equal counts either may be chosen. For example,
            // "SwitchOutput 300 1 1" looks for a SwitchOutput with three parameters.
            MethodInfo method = typeof(BBusComunication).GetMethods()
                .FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Length == words.Length - 1);
            if (method == null)
            {
                Console.WriteLine("no public method " + words[0] + " with " + (words.Length - 1) + " arguments");
                continue;
            }
            try
            {
                object[] arguments = method.GetParameters().Select((p, i) => Parse(words[i + 1], p.ParameterType)).ToArray();
                // MethodInfo.Invoke wraps an exception thrown by the called method in a
                // TargetInvocationException. The catch below therefore prints the inner message,
                // while a parse error, which has no inner exception, is printed as it is.
                object result = method.Invoke(bus, arguments);
                Console.WriteLine(method.Name + " -> " + (method.ReturnType == typeof(void) ? "done" : Show(result)));
            }
            catch (Exception ex)
            {
                Console.WriteLine(method.Name + " failed: " + (ex.InnerException ?? ex).Message);
            }
        }
        // Keeps the process alive for two seconds after input ends, so events raised by the last
        // calls can still print.
        Thread.Sleep(2000);
    }

    public static void Print(string name, object[] values)
    {
        Console.WriteLine("event " + name + "(" + string.Join(", ", values.Select(Show)) + ")");
    }

    private static string Show(object value)
    {
        // Case order matters: string[] is also an IEnumerable<object> through covariance, so it
        // must be matched first to print as "[a | b]". A byte[] such as {1,2} prints as "1 2"; a
        // plain string falls to the last case.
        return value switch
        {
            null => "null",
            byte[] bytes => string.Join(" ", bytes),
            string[] texts => "[" + string.Join(" | ", texts) + "]",
            DataReceivedEventArgs e => string.Join(" ", e.DataStream),
            IEnumerable<object> list => "[" + string.Join(", ", list.Select(Show)) + "]",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
    }

    // DigitalParameters are written as tempo/T2 followed by zone=value pairs, e.g. 300/5/2=1.
    private static object Parse(string word, Type type)
    {
        // Unwraps a nullable type such as int? to int, so the enum check and ChangeType see the
        // underlying type.
        Type target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsEnum)
        {
            // Enum.Parse takes a member name, case-sensitive, or its numeric value.
            return Enum.Parse(target, word);
        }
        if (target == typeof(DigitalParameters))
        {
            // "300/5/2=1" gives TempoGenerale 300, T2 5, WriteZone[2] true and Zone[2] 1. A word
            // with fewer than two parts throws, and Main reports it as a failed call.
            string[] parts = word.Split('/');
            var parameters = new DigitalParameters { TempoGenerale = int.Parse(parts[0]), T2 = byte.Parse(parts[1]) };
            foreach (string zone in parts.Skip(2))
            {
                int index = int.Parse(zone.Split('=')[0]);
                parameters.WriteZone[index] = true;
                parameters.Zone[index] = byte.Parse(zone.Split('=')[1]);
            }
            return parameters;
        }
        // Invariant culture makes number formats independent of the machine's locale.
        return Convert.ChangeType(word, target, CultureInfo.InvariantCulture);
    }
}
