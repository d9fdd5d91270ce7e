/*
 * Compiles C# source text with a CSharpCodeProvider and reaches into the resulting assembly by
 * reflection. A caller passes a provider and CompilerParameters to the constructor, may add or
 * remove referenced assembly paths, and then calls CompileSource, which keeps the CompilerResults
 * in results. GetInstance and RunCode read that stored result, so they need a successful
 * CompileSource before them. ExecuteInstanceMethod is static and works on any object.
 */
using System;

using System.CodeDom.Compiler;

using System.Collections.Generic;

using System.Reflection;

using System.Text;

using Microsoft.CSharp;

namespace AdvancedLogicPlugin
{
    class RuntimeCodeCompiler
    {
        Dictionary<string, string> providerOptions { get; set; }
        CSharpCodeProvider provider { get; set; }
        CompilerParameters compilerParams { get; set; }
        CompilerResults results { get; set; }

	    public RuntimeCodeCompiler(CSharpCodeProvider provider, CompilerParameters compilerParams)
	    {
		    this.provider = provider;
		    this.compilerParams = compilerParams;
	    }

	    public void AddReferencedAssembly(string name) {
		    this.compilerParams.ReferencedAssemblies.Add(name);
	    }

	    public void RemoveReferencedAssembly(string name)
	    {
		    this.compilerParams.ReferencedAssemblies.Remove(name);
	    }

	    /// <summary>
	    /// Returns the literal ok on success. Otherwise it returns one line per entry in Errors,
	    /// each prefixed with Compilation Error:. results is replaced even when compilation fails.
	    /// </summary>
	    public string CompileSource(string source) {
            var results = provider.CompileAssemblyFromSource(compilerParams, source);
            this.results = results;
            if (results.Errors.HasErrors) {
                var errors = new StringBuilder();
                int errorCount = results.Errors.Count;
                for (int i = 0; i < errorCount; i++) {
                    errors.AppendLine("Compilation Error: " + results.Errors[i].ErrorText);
                }

                return errors.ToString();
            }
            return "ok";

    	}

        // gets an instance of the compiled class, ready to be used inmediately
	    public object GetInstance(string nameSpace, string className)
	    {
		    var assembly = results.CompiledAssembly;
		    return assembly.CreateInstance(nameSpace + "." + className);
	    }

        // executes an instance method
	    public static object ExecuteInstanceMethod(object instance, string methodName, object[] parameters)
	    {
		    Type type = instance.GetType();
		    // GetMethod matches a public method by name only; pass null as parameters for a method
		    // without arguments.
		    MethodInfo method = type.GetMethod(methodName);
		    return method.Invoke(instance, parameters);
	    }

	    /// <summary>
	    /// Does what GetInstance followed by ExecuteInstanceMethod does, creating a fresh instance
	    /// on every call.
	    /// </summary>
	    public object RunCode(string nameSpace, string className, string methodName, object[] parameters)
	    {
		    var assembly = results.CompiledAssembly;
		    var instance = assembly.CreateInstance(nameSpace + "." + className);

		    Type type = instance.GetType();
		    MethodInfo method = type.GetMethod(methodName);
		    return method.Invoke(instance, parameters);
	    }
    }
}
