/*
 * Checks that PluginHelper finds implementations of an interface in compiled assemblies anywhere
 * under a folder tree. CompilePlugin builds real DLLs at run time with the CodeDOM C# compiler.
 * Each DLL holds one concrete and one abstract implementation, so the counts show that abstract
 * types are skipped.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Common;
using System.IO;
using ElteLix.Library;
using Microsoft.CSharp;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class PluginHelperTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ElteLixPlugins" + Guid.NewGuid().ToString("N"));

        public PluginHelperTests()
        {
            // The "sub" folder is made at the start so a plugin can be placed below the root and
            // found by a recursive search.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
        }

        public void Dispose()
        {
            // Deletion errors are swallowed so a failed cleanup does not fail the test.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private void CompilePlugin(string path, string className)
        {
            var source = "public class " + className + " : ElteLix.Library.IDbParameterFactory {" +
                " public System.Data.Common.DbParameter CloneParameter(System.Data.Common.DbParameter source) { return null; } }" +
                " public abstract class Abstract" + className + " : ElteLix.Library.IDbParameterFactory {" +
                " public abstract System.Data.Common.DbParameter CloneParameter(System.Data.Common.DbParameter source); }";
            // The library assembly is referenced by its file location so the generated classes can
            // implement IDbParameterFactory.
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Data.dll", typeof(IDbParameterFactory).Assembly.Location }, path);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // The first compiler error, if there is one, becomes the assertion message.
            Assert.False(result.Errors.HasErrors, result.Errors.Count > 0 ? result.Errors[0].ToString() : null);
        }

        [Fact]
        public void LoadPluginsCreatesEveryImplementationInTheFolderTree()
        {
            CompilePlugin(Path.Combine(folder, "sub", "First.dll"), "FirstFactory");
            // A text file with a .dll extension must be skipped by the loader and must not stop
            // it.
            File.WriteAllText(Path.Combine(folder, "NotAnAssembly.dll"), "text");

            var plugin = PluginHelper.LoadPlugin<IDbParameterFactory>(folder);
            Assert.Equal("FirstFactory", plugin.GetType().Name);

            CompilePlugin(Path.Combine(folder, "Second.dll"), "SecondFactory");
            // Two DLLs with one concrete class each give two plugins, so the abstract classes are
            // not counted.
            Assert.Equal(2, PluginHelper.LoadPlugins<IDbParameterFactory>(folder).Count);
            // LoadPlugin expects exactly one implementation, so two of them make it throw
            // PSException.
            Assert.Throws<PSException>(() => PluginHelper.LoadPlugin<IDbParameterFactory>(folder));
        }
    }
}
