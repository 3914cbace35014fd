using System;
using WelfareApp;

// Calls the SelectFile method named by the first argument with the remaining arguments, in the
// method's own order, and prints what comes back: the result, then each out parameter on a line.
static class Program
{
    /// <summary>
    /// The dialogs that SelectFile shows are Windows Forms common dialogs, which need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        var method = typeof(SelectFile).GetMethod(args[0]);
        var parameters = method.GetParameters();
        var values = new object[parameters.Length];
        // Missing arguments stay null and extra ones are dropped. Invoke writes out parameters
        // back into this array.
        Array.Copy(args, 1, values, 0, Math.Min(args.Length - 1, values.Length));
        var result = method.Invoke(new SelectFile(), values);
        if (result != null)
        {
            Console.WriteLine(result);
        }
        foreach (var parameter in parameters)
        {
            if (parameter.IsOut)
            {
                Console.WriteLine(values[parameter.Position]);
            }
        }
    }
}
