/*
 * Collects interceptor factory objects in a process-wide list and forwards Autofac calls to them
 * by reflection, matching methods by name rather than through a compiled interface. Load scans a
 * directory tree for .dll files, creates each exported type exposing an interface named
 * IInterceptorFactory, and appends it, while Add appends an object directly. RegisterInterceptors
 * and InterceptComponent then call each factory in list order, so factories must be in the list
 * before registrations and the container are built. A failure in one factory is logged and the
 * remaining factories still run.
 */
namespace ElteLix.Library.Interception
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using global::Autofac;
    using global::Autofac.Builder;
    public class InterceptorLoader : IInterceptorFactory
    {
        /// <summary>
        /// Created once in the static constructor; together with the private constructor this makes
        /// it the only instance.
        /// </summary>
        private static readonly InterceptorLoader instance;
        /// <summary>
        /// Held as object so factories from any assembly fit; this same list object is the lock for
        /// adds and for both call loops.
        /// </summary>
        private IList<object> interceptorFactoryList;
        public static InterceptorLoader Instance { get { return InterceptorLoader.instance; } }
        static InterceptorLoader()
        {
            InterceptorLoader.instance = new InterceptorLoader();
        }
        private InterceptorLoader()
        {
            interceptorFactoryList = new List<object>();
        }
        public static void LoadFactories(string factoryLocation)
        {
            InterceptorLoader.Instance.Load(factoryLocation);
        }
        public void Add(object interceptorFactory)
        {
            // Null is dropped silently; duplicates are kept and would be called twice.
            if (interceptorFactory != null)
            {
                lock (interceptorFactoryList)
                {
                    interceptorFactoryList.Add(interceptorFactory);
                }
            }
        }
        public void Load(string interceptorsLocation)
        {
            var interceptors = GetInterceptors(interceptorsLocation);

            foreach (var fileInfo in interceptors)
            {
                var assembly = AssemblyHelper.LoadAssemblySafe(fileInfo.FullName, true);

                // The interface is matched by name only, so a type implementing any interface
                // called IInterceptorFactory qualifies.
                foreach (var type in AssemblyHelper.GetExportedTypesSafe(assembly).Where(
                        type => type.GetInterface("IInterceptorFactory") != null))
                {
                    try
                    {
                        // Only types with a public parameterless constructor are created; others
                        // are skipped without a log entry.
                        var constructor = type.GetConstructor(Type.EmptyTypes);
                        if (constructor != null)
                        {
                            this.Add(constructor.Invoke(null));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.ReportWarning("[InterceptorLoader.Load] Failed to load the type '{0}' from the assembly '{1}'. {2}", type.Name, assembly.FullName, ex.Message);
                    }
                }

            }
        }
        public void RegisterInterceptors(ContainerBuilder builder)
        {
            // The method is looked up with the builder's runtime type as its single parameter.
            var types = new[] { builder.GetType() };
            var values = new object[] { builder };

            lock (interceptorFactoryList)
            {
                foreach (var interceptorFactory in interceptorFactoryList)
                {
                    try
                    {
                        MethodInfo method = interceptorFactory.GetType().GetMethod("RegisterInterceptors", types);
                        if (method == null)
                        {
                            throw new InvalidOperationException("RegisterInterceptors method not found.");
                        }

                        method.Invoke(interceptorFactory, values);
                    }
                    catch (Exception ex)
                    {
                        Log.ReportError("[InterceptorLoader.RegisterInterceptors] Failed to invoke RegisterInterceptors method on type '{0}'. {1}", interceptorFactory.GetType().Name, ex.Message);
                    }
                }
            }
        }
        public IRegistrationBuilder<TImplementor, TActivator, TRegistrationStyle> InterceptComponent<TImplementor, TActivator, TRegistrationStyle>(IRegistrationBuilder<TImplementor, TActivator, TRegistrationStyle> registration)
        {
            // The factory's InterceptComponent must be generic with exactly these three type
            // parameters, in this order, or MakeGenericMethod throws and the error is logged.
            var types = new[] { typeof(TImplementor), typeof(TActivator), typeof(TRegistrationStyle) };
            var values = new object[] { registration };

            lock (interceptorFactoryList)
            {
                foreach (var interceptorFactory in interceptorFactoryList)
                {
                    try
                    {
                        // Looked up by name alone; an overloaded InterceptComponent makes this
                        // lookup throw, which is logged like any other failure.
                        MethodInfo method = interceptorFactory.GetType().GetMethod("InterceptComponent");
                        if (method == null)
                        {
                            throw new InvalidOperationException("InterceptComponent method not found.");
                        }
                        method.MakeGenericMethod(types).Invoke(interceptorFactory, values);
                    }
                    catch (Exception ex)
                    {
                        Log.ReportError("[InterceptorLoader.InterceptComponent] Failed to invoke InterceptComponent method on type '{0}'. {1}", interceptorFactory.GetType().Name, ex.Message);
                    }
                }
            }

            // The factory's return value is ignored, so a factory takes effect only by changing
            // this builder in place.
            return registration;
        }
        private IEnumerable<FileSystemInfo> GetInterceptors(string directory)
        {
            try
            {
                var directoryInfo = new DirectoryInfo(directory);

                // ToList runs the lazy walk here, inside the try, so I/O errors raised while
                // listing subdirectories are caught instead of surfacing in Load's loop.
                return GetInterceptors(directoryInfo).ToList();
            }
            catch (IOException ex)
            {
                Log.ReportWarning("[InterceptorLoader.GetInterceptors] Failed to scan the directory '{0}'. {1}", directory, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.ReportWarning("[InterceptorLoader.GetInterceptors] Failed to scan the directory '{0}'. {1}", directory, ex.Message);
            }

            // A missing or unreadable root yields no files, so Load then does nothing.
            return new FileSystemInfo[0];
        }
        /// <summary>
        /// Depth-first walk: a folder's .dll files come first, sorted by name, then each subfolder
        /// in name order. For a root holding b.dll, a.Dll and sub/c.dll the order is a.Dll, b.dll,
        /// c.dll, which fixes the order factories are called in.
        /// </summary>
        private IEnumerable<FileSystemInfo> GetInterceptors(DirectoryInfo directoryInfo)
        {
            var fileSystemInfoList = directoryInfo.GetFileSystemInfos().ToList();

            var files = fileSystemInfoList
                .OfType<FileInfo>()
                .Where(fsi => string.Compare(fsi.Extension, ".dll", StringComparison.InvariantCultureIgnoreCase) == 0)
                .OrderBy(fsi => fsi.Name);

            foreach (var fileSystemInfo in files)
            {
                yield return fileSystemInfo;
            }

            var directories = fileSystemInfoList
                .OfType<DirectoryInfo>()
                .OrderBy(fsi => fsi.Name);

            foreach (var fileSystemInfo in directories)
            {
                foreach (FileSystemInfo fileInfo in GetInterceptors(fileSystemInfo as DirectoryInfo))
                {
                    yield return fileInfo;
                }
            }
        }
    }
}
