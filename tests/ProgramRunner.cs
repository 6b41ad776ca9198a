using System;
using System.IO;
using System.Reflection;

namespace FileServerSuite.Tests
{
    // Runs a console program's own Main (found by its assembly name) in this process, with its console output captured.
    static class ProgramRunner
    {
        public static string Run(string assemblyName, string stdin, params string[] args)
        {
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetOut(output);
                Console.SetIn(new StringReader(stdin ?? ""));
                MethodInfo main = Assembly.Load(assemblyName).EntryPoint;
                main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }
    }
}
