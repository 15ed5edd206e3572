// Plays the SIMPL+ module that hosts the DalneLia driver on a processor: it creates the driver, prints every
// feedback delegate, and turns each typed line ("SetVolume 1 40") into a call of the driver's public method or property.
using System;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using Janus.Crestron.RentaRa.CDA_Series;

class Example
{
    static void Main()
    {
        var amp = new DalneLia();
        amp.ConnectionStatusTextDelegate = text => Console.WriteLine("ConnectionStatusText " + text);
        amp.ConnectionStatusValueDelegate = value => Console.WriteLine("ConnectionStatusValue " + value);
        amp.DevicePowerDelegate = value => Console.WriteLine("DevicePower " + value);
        amp.VolumeDelegate = (zone, value) => Console.WriteLine("Volume " + zone + " " + value);
        amp.MuteDelegate = (zone, value) => Console.WriteLine("Mute " + zone + " " + value);
        amp.PowerDelegate = (zone, value) => Console.WriteLine("Power " + zone + " " + value);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splitting with a count of 2 keeps everything after the first space as one string, so
            // "ConsoleCommand IPCONFIG" or a property value containing spaces reaches Call whole.
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            if (words[0].Length == 0)
                continue;
            string rest = words.Length > 1 ? words[1] : "";
            try
            {
                Call(amp, words[0], rest);
            }
            catch (Exception e)
            {
                // Reflection wraps an exception thrown inside the driver in a
                // TargetInvocationException, so the inner one is printed when there is one, giving
                // the driver's own message.
                Console.WriteLine("! " + (e.InnerException ?? e).Message);
            }
        }
        // Reached only when standard input ends, since ReadLine then returns null.
        amp.Dispose();
    }

    static void Call(DalneLia amp, string name, string rest)
    {
        // A writable public property is set to the whole rest of the line as a string; SetValue
        // throws ArgumentException if the property is not of type string.
        PropertyInfo property = typeof(DalneLia).GetProperty(name);
        if (property != null && property.CanWrite)
        {
            property.SetValue(amp, rest);
            return;
        }
        if (name == "ConsoleCommand")
        {
            amp.ConsoleCommand(rest);
            return;
        }
        string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // First takes the first public method with this name and as many parameters as there are
        // words, so "SetVolume 1 40" picks a two-parameter SetVolume; when no method matches it
        // throws InvalidOperationException, which Main prints.
        MethodInfo method = typeof(DalneLia).GetMethods()
            .First(m => m.Name == name && m.GetParameters().Length == args.Length);
        // Convert.ChangeType turns each word into its parameter's type, so "40" becomes the int
        // 40; a word that cannot convert throws FormatException before anything is invoked.
        object[] values = method.GetParameters()
            .Select((p, i) => Convert.ChangeType(args[i], p.ParameterType)).ToArray();
        method.Invoke(amp, values);
    }
}
