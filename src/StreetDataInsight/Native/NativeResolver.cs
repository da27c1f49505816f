using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace StreetDataInsight
{
    internal static class NativeResolver
    {
        private static readonly object _lock = new object();
        private static bool _registered = false;
        private static readonly List<string> _log = new List<string>();

        public static void EnsureRegistered()
        {
            if (_registered) return;

            lock (_lock)
            {
                if (_registered) return;
                try
                {
                    // El resolver se registra sobre el ensamblado de OpenCvSharp, que es el que
                    // contiene los [DllImport("OpenCvSharpExtern")].
                    var openCvExterntrasPoint = typeof(Mat).Assembly;

                    _log.Add("[Init] OpenCvSharp.dll.Location = '" + openCvExterntrasPoint.Location + "'");

                    string pluginDir = ResolvePluginDir(openCvExterntrasPoint);
                    _log.Add("[Init] pluginDir resuelto = '" + (pluginDir ?? "(null)") + "'");

                    NativeLibrary.SetDllImportResolver(openCvExterntrasPoint, (libraryName, assembly, searchPath) =>
                    {
                        _log.Add("[Resolver] .NET solicitó cargar: '" + libraryName + "'");

                        if (libraryName == "OpenCvSharpExtern" && !string.IsNullOrEmpty(pluginDir))
                        {
                            string candidate = Path.Combine(pluginDir, "OpenCvSharpExtern.dll");
                            bool exists = File.Exists(candidate);

                            _log.Add("[Resolver] Ruta candidata: " + candidate);
                            _log.Add($"[Resolver] ¿Existe el archivo?: {exists}");

                            if (exists)
                            {
                                if (NativeLibrary.TryLoad(candidate, out IntPtr handle))
                                {
                                    _log.Add($"[Resolver] NativeLibrary.TryLoad OK. Handle=0x{handle.ToInt64():X}");
                                    return handle;
                                }

                                int err = Marshal.GetLastWin32Error();
                                _log.Add($"[Resolver] NativeLibrary.TryLoad FALLÓ. Win32Error={err} ({DecodeWin32Error(err)})");
                            }
                        }

                        _log.Add("[Resolver] Devolviendo IntPtr.Zero (deja que .NET intente su resolución por defecto).");
                        return IntPtr.Zero;
                    });

                    _log.Add("[Init] SetDllImportResolver registrado correctamente.");
                }
                catch (Exception ex)
                {
                    _log.Add($"[Init] EXCEPCIÓN al registrar el resolver: {ex}");
                }
                finally
                {
                    _registered = true;
                }
            }
        }

        /// <summary>
        /// Carpeta donde buscar OpenCvSharpExtern.dll: la del propio OpenCvSharp.dll;
        /// si no está disponible, la de este ensamblado y, por último, la carpeta base
        /// de la aplicación.
        /// </summary>
        private static string ResolvePluginDir(Assembly openCvAssembly)
        {
            // Preferir la ubicación del DLL de OpenCvSharp.
            if (!string.IsNullOrEmpty(openCvAssembly.Location))
                return Path.GetDirectoryName(openCvAssembly.Location);

            // Fallback secundario: ubicación de nuestro propio ensamblado.
            string asmPath = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(asmPath))
                return Path.GetDirectoryName(asmPath);

            // Último recurso: carpeta base de la aplicación (Rhino.exe).
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Punto de entrada para el diagnóstico — muestra qué encuentra el resolver
        /// en este momento, para poder verificar desde Rhino sin adivinar.
        /// </summary>
        public static string DiagnoseDirectLoad()
        {
            var sb = new StringBuilder();

            // Preferir ubicación del propio OpenCvSharp.dll, no del plugin — es la fuente real
            var openCvAssembly = typeof(Mat).Assembly;
            string pluginDir = ResolvePluginDir(openCvAssembly);
            string fullPath = Path.Combine(pluginDir ?? "", "OpenCvSharpExtern.dll");

            sb.AppendLine("OpenCvSharp.dll.Location: " + openCvAssembly.Location);
            sb.AppendLine("PluginDir resuelto: " + pluginDir);
            sb.AppendLine("Candidato: " + fullPath);
            sb.AppendLine($"Existe archivo: {File.Exists(fullPath)}");

            if (File.Exists(fullPath))
            {
                try
                {
                    var fi = new FileInfo(fullPath);
                    sb.AppendLine($"Tamaño: {fi.Length:N0} bytes | Última escritura: {fi.LastWriteTime}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine("No se pudo leer metadata del archivo: " + ex.Message);
                }

                // La prueba definitiva: ¿el propio archivo se puede cargar como DLL?
                if (NativeLibrary.TryLoad(fullPath, out IntPtr handle))
                {
                    sb.AppendLine("Carga directa (LoadLibrary): OK");
                    NativeLibrary.Free(handle);
                }
                else
                {
                    int err = Marshal.GetLastWin32Error();
                    sb.AppendLine($"Carga directa (LoadLibrary): FALLÓ. Win32Error={err} ({DecodeWin32Error(err)})");
                }
            }

            // Listado de qué DLLs SÍ hay en esa carpeta — muestra si lib/ está vacía o
            // si además del .dll correcto coexisten otras versiones/arquitecturas
            try
            {
                var files = Directory.GetFiles(pluginDir ?? ".", "*.dll")
                                    .Select(Path.GetFileName)
                                    .OrderBy(n => n)
                                    .ToList();
                sb.AppendLine($"DLLs presentes en '{pluginDir}' ({files.Count}):");
                foreach (var f in files)
                    sb.AppendLine("  - " + f);
            }
            catch (Exception ex)
            {
                sb.AppendLine("No se pudo listar la carpeta del plugin: " + ex.Message);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Traduce los códigos de error Win32 más habituales al cargar un DLL nativo
        /// a un texto legible para el diagnóstico.
        /// </summary>
        private static string DecodeWin32Error(int code) => code switch
        {
            0 => "ERROR_SUCCESS (sin error registrado; puede ser un fallo previo a LoadLibrary)",
            2 => "ERROR_FILE_NOT_FOUND - el archivo no existe en la ruta indicada",
            3 => "ERROR_PATH_NOT_FOUND - la carpeta no existe",
            126 => "ERROR_MOD_NOT_FOUND - el DLL existe pero le falta una DEPENDENCIA nativa " +
                   "(Visual C++ Redistributable, u otra DLL nativa requerida)",
            193 => "ERROR_BAD_EXE_FORMAT - mismatch de arquitectura (x86 vs x64) o DLL corrupta/incompleta",
            _ => $"Código Win32 sin mapear en este diagnóstico (buscar '{code}' en " +
                 $"https://learn.microsoft.com/windows/win32/debug/system-error-codes)"
        };

        public static string GetLog() => string.Join(Environment.NewLine, _log);
    }
}
