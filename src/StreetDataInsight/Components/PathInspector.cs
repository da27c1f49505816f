/*
 * Lists the top-level entries of a directory, or of the folder holding a given file, then filters
 * files and folders separately by name prefix, substring, suffix and an optional extension, sorts
 * them, and outputs file paths, folder paths and the distinct lowercased extensions. Filter, sort
 * and limit settings live in private fields that the context menu edits; each edit writes the
 * field and calls ExpireSolution(true), so SolveInstance reruns with the new values. SolveInstance
 * also records the input path in currentPath, which OpenCurrentPath uses to open Explorer. Write
 * and Read persist the settings and fall back to defaults for any missing key.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.IO;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Attributes;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;

namespace StreetDataInsight
{
    /// <summary>
    /// The fields below hold the settings that shape each solution; they outlive individual
    /// solutions and are saved with the document through Write and Read.
    /// </summary>
    public class PathInspector : GH_Component
    {
        // Variables para almacenar los filtros del usuario
        private bool caseSensitiveFiles = false;
        /// <summary>
        /// Applies to folder names only; file names use caseSensitiveFiles.
        /// </summary>
        private bool caseSensitiveFolders = false;
        /// <summary>
        /// Raw input from the last SolveInstance, stored before validation; it may be null, a file
        /// path or a path that does not exist.
        /// </summary>
        private string currentPath;
        /// <summary>
        /// Must be one of the four keys matched in OrdenarElementos; any other value leaves entries
        /// in enumeration order.
        /// </summary>
        private string sortMode = "name_alphanumeric";
        /// <summary>
        /// An empty filter string switches that test off in AplicarFiltros.
        /// </summary>
        private string startFilterFiles = "";
        private string containsFilterFiles = "";
        private string endFilterFiles = "";
        private string startFilterFolders = "";
        private string containsFilterFolders = "";
        private string endFilterFolders = "";
        /// <summary>
        /// The limit counts only entries that passed the filters. The menu keeps itemLimit within
        /// 10..100000, but Read can load any int.
        /// </summary>
        private bool enableLimit = true;
        private int itemLimit = 500;



        /// <summary>
        /// The arguments are name, nickname, description, category and subcategory.
        /// </summary>
        public PathInspector()
          : base("Utilities | Path Inspector", "Path Inspector",
              "Lists, filters, and sorts files and folders in a directory based on name patterns, format, and case sensitivity.",
              "StreetDataInsight", "10 | Utilities")
        {

        }

        // Method to open the path in the file explorer, called from the custom attributes
        public void OpenCurrentPath()
        {
            // Covers both the no-input case and a blank string left in currentPath by
            // SolveInstance.
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No path available to open.");
                return;
            }

            try
            {
                // Files are tested first so that a file path gets /select, which opens its parent
                // folder with the file highlighted.
                if (File.Exists(currentPath))
                {
                    // If it's a file, open the containing directory with /select to highlight the file
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + currentPath + "\"");
                }
                else if (Directory.Exists(currentPath))
                {
                    // If it's a directory, open the directory itself
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + currentPath + "\"");
                }
                else
                {
                    // Reached when the stored path was never valid or no longer exists.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Path does not exist or is not accessible.");
                }
            }
            catch (Exception ex)
            {
                // A failure to start explorer.exe becomes an error balloon on the component rather
                // than an exception.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error opening path: {ex.Message}");
            }
        }

        public override void CreateAttributes()
        {
            // Replaces the default canvas attributes with PathInspectorAttributes, bound to this
            // component.
            m_attributes = new PathInspectorAttributes(this);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            
            // A file path is accepted too; its parent directory is the one that gets listed.
            pManager.AddParameter(new Param_FilePath(), "Directory", "Dir", "Full path to a directory or file.", GH_ParamAccess.item);
            // The format is matched as a raw suffix of the full file name, so ".txt" and "txt"
            // both keep "a.txt". "txt" also keeps a file named "notatxt" that has no extension.
            pManager.AddTextParameter("Format", "Fmt", "Optional file extension filter (e.g., \".txt\"). All formats included if None.", GH_ParamAccess.item);

            // Both inputs are optional so the component can run with nothing connected and show
            // "Waiting for Directory".
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "File", "File", "Filtered file paths.", GH_ParamAccess.list);
            pManager.AddParameter(new Param_FilePath(), "Folder", "Folder", "Filtered folder paths.", GH_ParamAccess.list);
            // Filled from a HashSet, so the items come out unsorted and without duplicates.
            pManager.AddTextParameter("Extension", "Ext", "Unique file formats in the filtered files.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Every path through this method sets all three outputs; when nothing can be listed, they
        /// receive empty lists.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string ruta = null;
            string format = null;

            // success is false when no data arrives; format simply stays null when its input is
            // empty.
            bool success = DA.GetData(0, ref ruta);
            DA.GetData(1, ref format);
            // Assigned before any check so that OpenCurrentPath can report a missing or invalid
            // path itself.
            currentPath = ruta;
            List<string> archivos = new List<string>();
            List<string> folders = new List<string>();
            HashSet<string> formatos = new HashSet<string>();

            // The Message text under the component reports which of the three states this solution
            // ended in.
            if (!success || string.IsNullOrWhiteSpace(ruta))
            {
                Message = "Waiting for Directory";
            }
            else if (Directory.Exists(ruta) || File.Exists(ruta))
            {
                bool limitReached = false;
                // The out arguments replace the empty lists created above.
                ListarArchivosYCarpetas(ruta, format, out archivos, out formatos, out folders, out limitReached);

                if (limitReached)
                {
                    // The limit covers files and folders together, so 300 matching files plus 200
                    // matching folders reach a limit of 500.
                    Message = $"Limited to {itemLimit} items";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Item limit reached ({itemLimit}). Disable 'Enable Item Limit' in the context menu to process all items.");
                }
                else
                {
                    // For example, 3 files and 2 folders give "5 items".
                    Message = $"{archivos.Count + folders.Count} items";
                }
            }
            else
            {
                Message = "Directory does not exist";
            }

            DA.SetDataList(0, archivos);
            DA.SetDataList(1, folders);
            DA.SetDataList(2, formatos.ToList());
        }

        /// <summary>
        /// Resolves the directory, enumerates it once, filters each entry, counts matches against
        /// the limit and sorts both lists. On a missing path or an access error it returns empty or
        /// partial outputs instead of throwing.
        /// </summary>
        private void ListarArchivosYCarpetas(string ruta, string format, out List<string> archivos, out HashSet<string> formatos, out List<string> folders, out bool limitReached)
        {
            archivos = new List<string>();
            formatos = new HashSet<string>();
            folders = new List<string>();
            limitReached = false;

            // Repeats the existence test so that this method returns empty outputs on its own,
            // without relying on the caller's check.
            if (!Directory.Exists(ruta) && !File.Exists(ruta))
            {
                return;
            }

            // For a file input, its parent folder is listed, not the file alone.
            string directorio = File.Exists(ruta) ? Path.GetDirectoryName(ruta) : ruta;

            // Also guards the parent folder derived from a file path.
            if (!Directory.Exists(directorio))
            {
                return;
            }

            // If UnauthorizedAccessException or DirectoryNotFoundException occurs mid-enumeration,
            // entries added so far are kept and returned unsorted.
            try
            {
                int count = 0;
                // Enumeration is lazy, so the break below stops reading further entries from disk.
                IEnumerable<string> rawPaths = Directory.EnumerateFileSystemEntries(directorio);

                foreach (string path in rawPaths)
                {
                    // The test runs before the next entry is examined. With a limit of 500, the
                    // 501st entry sets limitReached even if it would fail the filters. If exactly
                    // 500 entries match and no entry follows, limitReached stays false.
                    if (enableLimit && count >= itemLimit)
                    {
                        limitReached = true;
                        break;
                    }

                    // An entry that is neither a file nor a folder by the time it is checked is
                    // skipped without being counted.
                    bool isFile = File.Exists(path);
                    bool isDir = Directory.Exists(path);

                    if (isFile)
                    {
                        string nombre = Path.GetFileName(path);
                        // Only files receive the format argument; folders pass null, so the
                        // extension filter never excludes a folder.
                        if (AplicarFiltros(nombre, startFilterFiles, containsFilterFiles, endFilterFiles, caseSensitiveFiles, format))
                        {
                            archivos.Add(path);
                            string ext = Path.GetExtension(path);
                            // Lowercasing merges ".TXT" and ".txt" into one output item; a file
                            // without an extension adds nothing here.
                            if (!string.IsNullOrEmpty(ext)) formatos.Add(ext.ToLower());
                            // Only accepted entries advance count.
                            count++;
                        }
                    }
                    else if (isDir)
                    {
                        string nombre = Path.GetFileName(path);
                        if (AplicarFiltros(nombre, startFilterFolders, containsFilterFolders, endFilterFolders, caseSensitiveFolders, null))
                        {
                            folders.Add(path);
                            count++;
                        }
                    }
                }

                // Lists of 10000 or more are left in enumeration order; this only happens when the
                // limit is off or set above 10000.
                if (archivos.Count < 10000)
                {
                    OrdenarElementos(archivos);
                }
                if (folders.Count < 10000)
                {
                    OrdenarElementos(folders);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// The start, contains and end tests run on the name without its extension, while the
        /// format test runs on the full name. For example, "Report_v2.TXT" with start "rep", format
        /// ".txt" and case-insensitive matching becomes "report_v2" and passes, then
        /// "report_v2.txt" ends with ".txt" and passes. start, contains and end must not be null
        /// when caseSensitive is false, because they are lowercased unconditionally.
        /// </summary>
        private bool AplicarFiltros(string nombre, string start, string contains, string end, bool caseSensitive, string format)
        {
            // For folders this also strips any text after the last dot, so a folder named
            // "v1.backup" is tested as "v1".
            string nombreSinExtension = Path.GetFileNameWithoutExtension(nombre);

            // Preparar el nombre y los filtros en minúsculas si no se usa sensibilidad a mayúsculas o minúsculas
            if (!caseSensitive)
            {
                // ToLower uses the current culture, not the invariant one.
                nombreSinExtension = nombreSinExtension.ToLower();
                start = start.ToLower();
                contains = contains.ToLower();
                end = end.ToLower();
            }

            // Aplicar filtros de nombre sin la extensión
            if (!string.IsNullOrEmpty(start) && !nombreSinExtension.StartsWith(start))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(contains) && !nombreSinExtension.Contains(contains))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(end) && !nombreSinExtension.EndsWith(end))
            {
                return false;
            }

            // Filtrar por formato (la comparación incluye la extensión)
            if (!string.IsNullOrEmpty(format))
            {
                // Comparar directamente el sufijo sin normalización manual del punto
                string nombreCase = caseSensitive ? nombre : nombre.ToLower();
                string formatCase = caseSensitive ? format : format.ToLower();

                // With caseSensitive true, "a.TXT" fails the format ".txt".
                if (!nombreCase.EndsWith(formatCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Natural ordering on the file-name part of each path. Digit runs are compared by value,
        /// so "img2.png" sorts before "img10.png" because 2 &lt; 10 after the equal "img". Other
        /// characters are compared one at a time after lowercasing. When one name runs out, the
        /// full lengths decide: in "a01" vs "a1" the numbers tie at 1, so the result is 3 vs 2 and
        /// "a1" comes first.
        /// </summary>
        private int CompareAlphanumeric(string x, string y)
        {
            // Extraer solo el nombre del archivo sin la ruta
            string nameX = Path.GetFileName(x);
            string nameY = Path.GetFileName(y);

            // Path.GetFileName returns null only for a null path, so these branches order null
            // entries first.
            if (nameX == null && nameY == null) return 0;
            if (nameX == null) return -1;
            if (nameY == null) return 1;

            int lenX = nameX.Length;
            int lenY = nameY.Length;
            int posX = 0;
            int posY = 0;

            while (posX < lenX && posY < lenY)
            {
                char charX = nameX[posX];
                char charY = nameY[posY];

                bool isDigitX = char.IsDigit(charX);
                bool isDigitY = char.IsDigit(charY);

                // Both positions may advance by different amounts here, because each name's digit
                // run has its own length.
                if (isDigitX && isDigitY)
                {
                    // Extraer secuencias numéricas completas
                    string numX = ExtractNumber(nameX, ref posX);
                    string numY = ExtractNumber(nameY, ref posY);

                    // Comparar como números
                    if (long.TryParse(numX, out long valX) && long.TryParse(numY, out long valY))
                    {
                        // Leading zeros do not matter here: "007" and "7" compare equal and the
                        // loop continues.
                        int cmp = valX.CompareTo(valY);
                        if (cmp != 0) return cmp;
                    }
                    else
                    {
                        // Comparación de cadena si no son números válidos
                        int cmp = string.Compare(numX, numY, StringComparison.OrdinalIgnoreCase);
                        // Reached only when a run does not fit in a long, roughly more than 18
                        // digits; such runs are compared as text.
                        if (cmp != 0) return cmp;
                    }
                }
                else if (!isDigitX && !isDigitY)
                {
                    // Comparar caracteres no numéricos en minúsculas
                    int cmp = char.ToLowerInvariant(charX).CompareTo(char.ToLowerInvariant(charY));
                    // Compared by char code after invariant lowercasing, so "_" and "." order by
                    // code point, not by culture rules.
                    if (cmp != 0) return cmp;

                    // Non-digit characters advance both names by exactly one position.
                    posX++;
                    posY++;
                }
                else
                {
                    // Dígito vs no dígito: el dígito va primero
                    return isDigitX ? -1 : 1;
                }
            }

            // Si llegamos aquí, una es prefijo de la otra
            return lenX.CompareTo(lenY);
        }

        /// <summary>
        /// Advances position past the run of digits starting there and returns that run. The caller
        /// only calls it on a digit, so the result has at least one character, and position ends on
        /// the first non-digit, where the comparison loop resumes.
        /// </summary>
        private string ExtractNumber(string str, ref int position)
        {
            int start = position;
            while (position < str.Length && char.IsDigit(str[position]))
            {
                position++;
            }
            return str.Substring(start, position - start);
        }

        // Sorting method: Handles sorting by name, size or modification date
        private void OrdenarElementos(List<string> elementos)
        {
            // Sorts the list in place, ascending, according to sortMode.
            switch (sortMode)
            {
                case "name_lexicographic":
                    // Plain ordinal comparison ignoring case, so "img10" sorts before "img2",
                    // unlike the alphanumeric mode.
                    elementos.Sort((x, y) =>
                        string.Compare(
                            Path.GetFileName(x),
                            Path.GetFileName(y),
                            StringComparison.OrdinalIgnoreCase));
                    break;

                case "name_alphanumeric":
                    elementos.Sort((x, y) => CompareAlphanumeric(x, y));
                    break;

                case "size":
                    // Folders fail File.Exists and count as size 0, so under this mode all folders
                    // compare equal to each other.
                    elementos.Sort((x, y) =>
                    {
                        try
                        {
                            // Every comparison queries the disk again; an I/O exception makes the
                            // pair compare as equal.
                            long sizeX = File.Exists(x) ? new FileInfo(x).Length : 0;
                            long sizeY = File.Exists(y) ? new FileInfo(y).Length : 0;
                            return sizeX.CompareTo(sizeY);
                        }
                        catch { return 0; }
                    });
                    break;

                case "modified":
                    // Oldest first. Folders take DateTime.MinValue and therefore compare equal to
                    // each other.
                    elementos.Sort((x, y) =>
                    {
                        try
                        {
                            DateTime dtX = File.Exists(x) ? File.GetLastWriteTime(x) : DateTime.MinValue;
                            DateTime dtY = File.Exists(y) ? File.GetLastWriteTime(y) : DateTime.MinValue;
                            return dtX.CompareTo(dtY);
                        }
                        catch { return 0; }
                    });
                    break;

                // For any other cases
                default:
                    // An unknown mode leaves the order produced by the enumeration.
                    break;
            }
        }

        /// <summary>
        /// The menu is rebuilt from the current field values each time it opens; every control
        /// writes straight back to its field and triggers a new solution.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            try
            {
                // Main "Item Limit" menu with limit controls
                ToolStripMenuItem limitMenu = new ToolStripMenuItem("Item Limit");
                menu.Items.Add(limitMenu);

                // Checkbox to enable/disable limit - Modified to be more compact
                CheckBox chkEnableLimit = new CheckBox
                {
                    Text = "Enable Item Limit",
                    Checked = enableLimit,
                    AutoSize = false,
                    Width = 150,
                    Height = 25,
                    FlatStyle = FlatStyle.System,
                    Font = new Font(System.Drawing.SystemFonts.MenuFont.FontFamily, 8.25f),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    BackColor = System.Drawing.Color.Transparent,
                    UseVisualStyleBackColor = true
                };

                // Apply changes right away when checkbox is clicked
                chkEnableLimit.CheckedChanged += (sender, args) =>
                {
                    // DoEvents lets the checkbox repaint before the recalculation starts.
                    enableLimit = chkEnableLimit.Checked;
                    Application.DoEvents(); // Ensure the UI updates
                    ExpireSolution(true);   // Force immediate recalculation
                };

                // Hosting the CheckBox in a ToolStripControlHost lets a WinForms control sit
                // inside the dropdown.
                ToolStripControlHost chkLimitHost = new ToolStripControlHost(chkEnableLimit)
                {
                    AutoSize = false,
                    Width = 160,  // Reduced width
                    Height = 25,
                    Padding = new System.Windows.Forms.Padding(5, 2, 5, 2)  // Better padding
                };

                limitMenu.DropDownItems.Add(chkLimitHost);

                // Label for item limit - More compact
                limitMenu.DropDownItems.Add(new ToolStripLabel("Max items:"));

                // Safe decimal conversion for numeric controls
                decimal safeValue;
                if (!decimal.TryParse(itemLimit.ToString(), out safeValue))
                {
                    safeValue = 500; // Valor por defecto seguro
                }

                // Numeric control for limit value - Modified to be more compact
                NumericUpDown numLimit = new NumericUpDown
                {
                    Minimum = 10,
                    Maximum = 100000,
                    Increment = 100,
                    Width = 200,  // Slightly wider to accommodate the value
                    Height = 20,
                    Enabled = enableLimit,
                    BackColor = System.Drawing.SystemColors.Window
                };

                // Asegurarse de que el valor esté dentro de los límites
                if ((decimal)itemLimit < numLimit.Minimum)
                    itemLimit = (int)numLimit.Minimum;
                else if ((decimal)itemLimit > numLimit.Maximum)
                    itemLimit = (int)numLimit.Maximum;

                // Establecer el valor de forma segura
                numLimit.Value = (decimal)itemLimit;

                // The handler is attached after the initial Value is set, so opening the menu does
                // not trigger a recalculation. The clamp above also writes back into itemLimit, so
                // a loaded value of 5 becomes 10 once the menu opens, but it takes effect only at
                // the next solution.
                numLimit.ValueChanged += (sender, args) =>
                {
                    // Fires for arrow steps of 100 and for typed values alike, and each change
                    // recomputes.
                    itemLimit = (int)numLimit.Value;
                    ExpireSolution(true); // Force recalculation
                };

                // Make the numeric control enabled/disabled based on checkbox
                chkEnableLimit.CheckedChanged += (sender, args) =>
                {
                    // A second handler on the same event; the first one has already updated
                    // enableLimit when this one reads it.
                    numLimit.Enabled = enableLimit;
                };

                ToolStripControlHost numLimitHost = new ToolStripControlHost(numLimit)
                {
                    AutoSize = false,
                    Width = 200,  // Wider to accommodate the value
                    Height = 30,  // Taller for better visibility
                    Padding = System.Windows.Forms.Padding.Empty,
                    Margin = System.Windows.Forms.Padding.Empty
                };
                limitMenu.DropDownItems.Add(numLimitHost);

                // Separator
                menu.Items.Add(new ToolStripSeparator());

                // "Sort by" menu
                ToolStripMenuItem sortMenu = new ToolStripMenuItem("Sort by");
                menu.Items.Add(sortMenu);

                // Submenu for "Name"
                var nameMenu = new ToolStripMenuItem("Name");

                // Sub-submenu for "Name" with "Lexicographic" and "Alphanumeric" options
                var nameAlphaOption = new ToolStripMenuItem("Name [Alphanumeric]")
                {
                    Checked = sortMode == "name_alphanumeric"
                };
                // The check marks reflect sortMode when the menu was built; a click sets the mode
                // and re-solves.
                nameAlphaOption.Click += (sender, args) => OnSortMenuClick("name_alphanumeric");

                var nameLexOption = new ToolStripMenuItem("Name [Lexicographic]")
                {
                    Checked = sortMode == "name_lexicographic"
                };
                nameLexOption.Click += (sender, args) => OnSortMenuClick("name_lexicographic");

                nameMenu.DropDownItems.Add(nameAlphaOption);
                nameMenu.DropDownItems.Add(nameLexOption);
                sortMenu.DropDownItems.Add(nameMenu);

                // Sub-submenu for "File Size"
                var sizeOption = new ToolStripMenuItem("Size")
                {
                    Checked = sortMode == "size"
                };
                sizeOption.Click += (sender, args) => OnSortMenuClick("size");

                // Sub-submenu for "File modified"
                var dateOption = new ToolStripMenuItem("Modified")
                {
                    Checked = sortMode == "modified"
                };
                dateOption.Click += (sender, args) => OnSortMenuClick("modified");

                // Add all sort options to the Sort menu
                sortMenu.DropDownItems.Add(sizeOption);
                // Size and Modified sit directly under "Sort by", beside the Name submenu.
                sortMenu.DropDownItems.Add(dateOption);

                // Filter Files text controls
                var filterMenuFiles = new ToolStripMenuItem("File Name filters");
                menu.Items.Add(filterMenuFiles);
                // Each keystroke in these boxes stores the text and recomputes the whole listing.
                AddFilterControls(filterMenuFiles, "Starts with:", startFilterFiles, text => { startFilterFiles = text; ExpireSolution(true); });
                AddFilterControls(filterMenuFiles, "Contains:", containsFilterFiles, text => { containsFilterFiles = text; ExpireSolution(true); });
                AddFilterControls(filterMenuFiles, "Ends with:", endFilterFiles, text => { endFilterFiles = text; ExpireSolution(true); });

                // Case sensitive checkbox for files - Modified to be more compact
                CheckBox chkFiles = new CheckBox
                {
                    Text = "Case sensitive",
                    Checked = caseSensitiveFiles,
                    AutoSize = false,
                    Width = 150,
                    Height = 25,
                    FlatStyle = FlatStyle.System,
                    Font = new Font(System.Drawing.SystemFonts.MenuFont.FontFamily, 8.25f),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    BackColor = System.Drawing.Color.Transparent,
                    UseVisualStyleBackColor = true
                };

                // Apply changes right away when checkbox is clicked
                chkFiles.CheckedChanged += (sender, args) =>
                {
                    // Same pattern as the limit checkbox, applied to file-name matching.
                    caseSensitiveFiles = chkFiles.Checked;
                    Application.DoEvents(); // Ensure the UI updates
                    ExpireSolution(true);   // Force immediate recalculation
                };

                ToolStripControlHost chkFilesHost = new ToolStripControlHost(chkFiles)
                {
                    AutoSize = false,
                    Width = 160,  // Reduced width
                    Height = 25,
                    Padding = new System.Windows.Forms.Padding(5, 2, 5, 2)  // Better padding
                };

                filterMenuFiles.DropDownItems.Add(chkFilesHost);

                // Filter Folders text controls (mirroring Filter Files section)
                var filterMenuFolders = new ToolStripMenuItem("Folder Name filters");
                menu.Items.Add(filterMenuFolders);
                // Folder filters mirror the file filters but write to the folder fields.
                AddFilterControls(filterMenuFolders, "Starts with:", startFilterFolders, text => { startFilterFolders = text; ExpireSolution(true); });
                AddFilterControls(filterMenuFolders, "Contains:", containsFilterFolders, text => { containsFilterFolders = text; ExpireSolution(true); });
                AddFilterControls(filterMenuFolders, "Ends with:", endFilterFolders, text => { endFilterFolders = text; ExpireSolution(true); });

                // Case sensitive checkbox for folders - Modified to be more compact
                CheckBox chkFolders = new CheckBox
                {
                    Text = "Case sensitive",
                    Checked = caseSensitiveFolders,
                    AutoSize = false,
                    Width = 150,
                    Height = 25,
                    FlatStyle = FlatStyle.System,
                    Font = new Font(System.Drawing.SystemFonts.MenuFont.FontFamily, 8.25f),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    BackColor = System.Drawing.Color.Transparent,
                    UseVisualStyleBackColor = true
                };

                // Apply changes right away when checkbox is clicked
                chkFolders.CheckedChanged += (sender, args) =>
                {
                    // Same pattern again, applied to folder-name matching.
                    caseSensitiveFolders = chkFolders.Checked;
                    Application.DoEvents(); // Ensure the UI updates
                    ExpireSolution(true);   // Force immediate recalculation
                };

                ToolStripControlHost chkFoldersHost = new ToolStripControlHost(chkFolders)
                {
                    AutoSize = false,
                    Width = 160,  // Reduced width
                    Height = 25,
                    Padding = new System.Windows.Forms.Padding(5, 2, 5, 2)  // Better padding
                };
                filterMenuFolders.DropDownItems.Add(chkFoldersHost);

            }
            catch (Exception err)
            {
                // Any exception while building the menu is shown in a dialog instead of escaping
                // into the canvas.
                System.Windows.Forms.MessageBox.Show(err.ToString());
            }
        }

        /// <summary>
        /// Adds a label and a text box to the given menu; onTextChanged receives the full text
        /// after every change.
        /// </summary>
        private void AddFilterControls(ToolStripMenuItem menu, string labelText, string initialValue, Action<string> onTextChanged)
        {
            var txt = new TextBox { Text = initialValue, Width = 180, Height = 20 };
            // The lambda captures txt, so it always reads the box's current text.
            txt.TextChanged += (sender, args) => onTextChanged(txt.Text);

            menu.DropDownItems.Add(new ToolStripLabel(labelText));
            menu.DropDownItems.Add(new ToolStripControlHost(txt)
            {
                AutoSize = false,
                Width = 200,
                Padding = new System.Windows.Forms.Padding(2)
            });
        }

        /// <summary>
        /// Shared by all four sort entries; the new mode applies to both lists at the next
        /// solution.
        /// </summary>
        private void OnSortMenuClick(string mode)
        {
            sortMode = mode;
            this.ExpireSolution(true);
        }

        /// <summary>
        /// Uppercases only the first character with the current culture, so "abc" gives "Abc"; null
        /// and empty strings come back unchanged.
        /// </summary>
        private string CapitalizeFirst(string input)
        {
            return string.IsNullOrEmpty(input) ? input : char.ToUpper(input[0]) + input.Substring(1);
        }

        /// <summary>
        /// The keys written here must match those read in Read; null strings are stored as their
        /// default values.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            try
            {
                // Safe fields
                writer.SetString("SortMode", sortMode ?? "name_alphanumeric");

                // AddTextFiles
                writer.SetString("StartFilterFiles", startFilterFiles ?? "");
                writer.SetString("ContainsFilterFiles", containsFilterFiles ?? "");
                writer.SetString("EndFilterFiles", endFilterFiles ?? "");
                writer.SetBoolean("CaseSensitiveFiles", caseSensitiveFiles);

                // Add Text Folders
                writer.SetString("StartFilterFolders", startFilterFolders ?? "");
                writer.SetString("ContainsFilterFolders", containsFilterFolders ?? "");
                writer.SetString("EndFilterFolders", endFilterFolders ?? "");
                writer.SetBoolean("CaseSensitiveFolders", caseSensitiveFolders);

                // Items Limit settings
                writer.SetBoolean("EnableLimit", enableLimit);
                writer.SetInt32("ItemLimit", itemLimit);

                // The base call stores the component's standard data after the custom keys.
                return base.Write(writer);
            }
            catch (Exception ex)
            {
                // If there's an error during serialization, mark the component
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Error durante la serialización del componente: {ex.Message}");
                // Even after a failure, the base data is still written so the component keeps its
                // standard state.
                return base.Write(writer);
            }
        }

        /// <summary>
        /// Each key is read only if present, and missing keys take the same defaults as the field
        /// initializers.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            try
            {
                // Read fields
                sortMode = reader.ItemExists("SortMode") ? reader.GetString("SortMode") : "name_alphanumeric";
                // Maps the stored mode "name" onto "name_alphanumeric".
                if (sortMode == "name") sortMode = "name_alphanumeric";

                // Read AddTextFiles
                startFilterFiles = reader.ItemExists("StartFilterFiles") ? reader.GetString("StartFilterFiles") : "";
                containsFilterFiles = reader.ItemExists("ContainsFilterFiles") ? reader.GetString("ContainsFilterFiles") : "";
                endFilterFiles = reader.ItemExists("EndFilterFiles") ? reader.GetString("EndFilterFiles") : "";
                // Short-circuits to false when the key is missing.
                caseSensitiveFiles = reader.ItemExists("CaseSensitiveFiles") && reader.GetBoolean("CaseSensitiveFiles");

                // Read AddTextFolders
                startFilterFolders = reader.ItemExists("StartFilterFolders") ? reader.GetString("StartFilterFolders") : "";
                containsFilterFolders = reader.ItemExists("ContainsFilterFolders") ? reader.GetString("ContainsFilterFolders") : "";
                endFilterFolders = reader.ItemExists("EndFilterFolders") ? reader.GetString("EndFilterFolders") : "";
                caseSensitiveFolders = reader.ItemExists("CaseSensitiveFolders") && reader.GetBoolean("CaseSensitiveFolders");

                // Read Items Limit settings
                enableLimit = reader.ItemExists("EnableLimit") ? reader.GetBoolean("EnableLimit") : true;
                // No range check here; the value is clamped only when the context menu opens.
                itemLimit = reader.ItemExists("ItemLimit") ? reader.GetInt32("ItemLimit") : 500;

                return base.Read(reader);
            }
            catch (Exception ex)
            {
                // If there's an error during deserialization, mark the component
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Error durante la deserialización del componente: {ex.Message}. Se utilizarán valores por defecto.");

                // Initialize with defaults
                ResetToDefaults();

                // After a failure, the settings are reset to defaults and the base data is still
                // read.
                return base.Read(reader);
            }
        }

        /// <summary>
        /// Uses the same values as the field initializers.
        /// </summary>
        private void ResetToDefaults()
        {
            // Reset to default values
            sortMode = "name_alphanumeric";
            startFilterFiles = containsFilterFiles = endFilterFiles = "";
            caseSensitiveFiles = false;
            startFilterFolders = containsFilterFolders = endFilterFolders = "";
            caseSensitiveFolders = false;
            enableLimit = true;
            itemLimit = 500;
        }

        /// <summary>
        /// Reports the component as preview-capable.
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Places the component in the secondary exposure group of its subcategory.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => StreetDataInsight.Properties.Resources.PathInspector;

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved files, so changing it stops
        /// existing definitions from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f753b731-3ae4-484d-bcae-25bf49d79688");
    }
}
