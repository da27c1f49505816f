using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

#pragma warning disable CA1416

namespace StreetDataInsight
{
    public class ImageArray : GH_Component, IGH_VariableParameterComponent
    {
        List<Guid> _createdImageGuids = new List<Guid>();
        string _tempDir = Path.Combine(Path.GetTempPath(), "GH_ImageArray");
        private static Type _cachedImgType = null;
        private int _lastOutputCount = 0; // Track the last output count
        private bool _needsOutputUpdate = false; // Flag to track if we need to update outputs
        private List<string> _lastImageList = new(); // Track the last list of images

        // Nombres conocidos del tipo gestor de vista previa (varía entre versiones y entornos)
        private static readonly string[] KnownImageUriTypeNames =
        {
            "IOComponents.ImageUri.ImageUriResource, IOComponents",
            "IOComponents.ImageUriResource, IOComponents"
        };

        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public ImageArray()
          : base("Utilities | Image Resource Array", "Image Resource Array",
              "Programmatically generates an array of Image Resources to preview a list of images on the Grasshopper canvas.",
              "StreetDataInsight", "10 | Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Image", "Img", "Images to display.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Gap", "Gap", "Linear array direction and interval.", GH_ParamAccess.item, new Rhino.Geometry.Vector3d(125.0, 0.0, 0.0));
            pManager.AddIntegerParameter("Index", "Idx", "Image index to start from.", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Count", "Cnt", "Number of elements in array.", GH_ParamAccess.item, 1);
            // Make image input optional so component always solves and outputs empty.
            pManager[0].Optional = true;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No initial outputs created - will be created dynamically based on Count
        }

        /// <summary>
        /// The preview GUIDs are saved so a reopened file reuses its existing preview objects
        /// instead of creating duplicates.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Save count
            writer.SetInt32("ImageResourceCount", this._createdImageGuids.Count);

            // Save each GUID
            for (int i = 0; i < this._createdImageGuids.Count; i++)
            {
                // Each GUID is stored under the same key with its position as the index.
                writer.SetGuid("ImageResourceGuid", i, this._createdImageGuids[i]);
            }

            // Save the last output count
            writer.SetInt32("LastOutputCount", this._lastOutputCount);

            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            this._createdImageGuids.Clear();

            // The key checks allow files saved without these entries to load, leaving the list
            // empty.
            if (reader.ItemExists("ImageResourceCount"))
            {
                var count = reader.GetInt32("ImageResourceCount");

                for (int i = 0; i < count; i++)
                {
                    var guid = reader.GetGuid("ImageResourceGuid", i);
                    this._createdImageGuids.Add(guid);
                }
            }

            // Read the last output count if available
            if (reader.ItemExists("LastOutputCount"))
            {
                // Restoring the last count means that a reopened file whose outputs already match
                // does not trigger another output rebuild.
                this._lastOutputCount = reader.GetInt32("LastOutputCount");
            }

            return base.Read(reader);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> images = new();
            Vector3d gap = new(125.0, 0.0, 0.0);
            int idx = 0, count = 0;

            DA.GetData(1, ref gap);
            DA.GetData(2, ref idx);
            DA.GetData(3, ref count);

            // The canvas Y axis grows downward, so the Y component is flipped and a positive Gap Y
            // places later images higher on the canvas, as it would in Rhino.
            gap.Y = -gap.Y;

            GH_Document ghdoc = OnPingDocument();
            if (ghdoc == null) return;

            // The folder is recreated on every solve because cleanup may have deleted it.
            if (!Directory.Exists(this._tempDir)) Directory.CreateDirectory(this._tempDir);

            if (!DA.GetDataList(0, images) || images == null || images.Count == 0)
            {
                // Clear outputs entirely when there are no images
                RemoveCreatedObjects(ghdoc);
                // Ensure output ports are cleared
                if (DA.Iteration == 0 && this.Params.Output.Count > 0)
                {
                    _needsOutputUpdate = true;
                    _lastOutputCount = 0;
                    // The change runs in a scheduled callback because outputs cannot change during
                    // a solve. The flag lets only the first of several queued callbacks act.
                    this.OnPingDocument().ScheduleSolution(5, d =>
                    {
                        UpdateOutputParameters(0);
                    });
                }
                return;
            }

            // Calcular número de elementos a mostrar respetando Index y manejando wrapping
            int total = images.Count;
            // Count is clamped to 0..total, so an image is never shown twice even when wrapping.
            if (count < 0) count = 0;
            if (count > total) count = total;

            // Si count es 0, limpiar y dejar sin salidas.
            if (count == 0)
            {
                RemoveCreatedObjects(ghdoc);
                if (DA.Iteration == 0 && this.Params.Output.Count > 0)
                {
                    _needsOutputUpdate = true;
                    _lastOutputCount = 0;
                    this.OnPingDocument().ScheduleSolution(5, d =>
                    {
                        UpdateOutputParameters(0);
                    });
                }
                return;
            }

            // Normalizar Index soportando valores negativos o mayores que el total
            idx = ((idx % total) + total) % total;

            // Construir la lista solicitada con wrap-around
            List<string> displayed = new List<string>(count);
            for (int k = 0; k < count; k++)
            {
                // Selection wraps past the end of the list. With 5 images, idx 3 and count 4 take
                // images 3, 4, 0, 1.
                displayed.Add(images[(k + idx) % total]);
            }

            // Filtrar a imágenes válidas: evita reaprovechar instancias de thumbnails
            // en slots donde el archivo no existe o no es una imagen (Windows deja de regenerar).
            var validImages = new List<string>(displayed.Count);
            foreach (var d in displayed)
            {
                if (IsValidImageFile(d))
                {
                    validImages.Add(d);
                }
                else
                {
                    var reason = File.Exists(d) ? "not a valid image" : "file does not exist";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Skipped '{d}': {reason}.");
                }
            }
            displayed = validImages;
            // After invalid files are dropped, fewer slots than requested may remain.
            count = displayed.Count;

            if (count == 0)
            {
                RemoveCreatedObjects(ghdoc);
                if (DA.Iteration == 0 && this.Params.Output.Count > 0)
                {
                    _needsOutputUpdate = true;
                    _lastOutputCount = 0;
                    this.OnPingDocument().ScheduleSolution(5, d =>
                    {
                        UpdateOutputParameters(0);
                    });
                }
                return;
            }

            // Check if we need to update outputs
            if (DA.Iteration == 0 && this._lastOutputCount != count)
            {
                _needsOutputUpdate = true;
                _lastOutputCount = count;
                // Schedule an update for next solution
                this.OnPingDocument().ScheduleSolution(5, d =>
                {
                    UpdateOutputParameters(count);
                });
                // Stop here; the scheduled solution will do the rest
                return;
            }

            // Check if images have actually changed
            bool imagesChanged = false;
            // The comparison depends on order. The same files in a different order count as a
            // change and force the preview objects to be recreated.
            if (this._lastImageList.Count != displayed.Count)
            {
                imagesChanged = true;
            }
            else
            {
                for (int i = 0; i < displayed.Count; i++)
                {
                    if (i >= this._lastImageList.Count || this._lastImageList[i] != displayed[i])
                    {
                        imagesChanged = true;
                        break;
                    }
                }
            }

            // Update the stored image list
            this._lastImageList = new List<string>(displayed);

            Type imgType = ResolveImageUriType();
            if (imgType == null)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No se pudo encontrar ImageUriResource");
                return;
            }

            // 1️⃣ Obtener método AddSource
            var addSourceMethod = imgType.GetMethod(
                                      "AddSource",
                                      BindingFlags.Instance | BindingFlags.Public,
                                      null,
                                      new Type[] { typeof(IGH_Param) },
                                      null);

            // Obtener atributos para posicionamiento
            var attProp = imgType.GetProperty("Attributes");

            // 2️⃣ Clonar o crear componentes
            List<IGH_DocumentObject> createdObjs = new List<IGH_DocumentObject>();

            // Encontrar los que ya creé
            foreach (var guid in this._createdImageGuids)
            {
                var existingObj = ghdoc.FindObject(guid, false);
                // The type check drops GUIDs whose object was deleted or now belongs to a
                // different kind of object.
                if (existingObj != null && existingObj.GetType() == imgType)
                {
                    createdObjs.Add(existingObj);
                }
            }

            // Check if we need to recreate objects (when image list changed)
            bool needsRecreation = imagesChanged || createdObjs.Count != count;

            if (needsRecreation)
            {
                // Esto es lo que hace el truco, elimina primero los objetos existentes si el conteo es diferente o si las imágenes cambiaron
                while (createdObjs.Count > count)
                {
                    var lastObj = createdObjs[createdObjs.Count - 1];
                    ghdoc.RemoveObject(lastObj, false);
                    createdObjs.RemoveAt(createdObjs.Count - 1);
                    this._createdImageGuids.RemoveAt(this._createdImageGuids.Count - 1);
                }

                // Y de paso crea nuevos objetos si se necesita
                for (int i = createdObjs.Count; i < count; i++)
                {
                    var newObject = Activator.CreateInstance(imgType) as IGH_DocumentObject;
                    if (newObject != null)
                    {
                        // Attributes are created before the object is added, because the object
                        // needs them to be placed and drawn on the canvas.
                        imgType.GetMethod("CreateAttributes").Invoke(newObject, null);
                        ghdoc.AddObject(newObject, false);
                        createdObjs.Add(newObject);
                        this._createdImageGuids.Add(newObject.InstanceGuid);

                        // Assign the output param as source for this preview component
                        if (addSourceMethod != null && i < this.Params.Output.Count)
                        {
                            addSourceMethod.Invoke(newObject, new object[] { this.Params.Output[i] });
                        }
                    }
                }
            }
            else
            {
                // Objects exist and images haven't changed - just update sources if needed
                for (int i = 0; i < createdObjs.Count && i < this.Params.Output.Count; i++)
                {
                    var imgObj = createdObjs[i];
                    // The private source list is read to avoid wiring the same output twice. If
                    // the field is absent, no reconnection happens.
                    var sourcesField = imgType.GetField("m_sources", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (sourcesField != null)
                    {
                        var sources = sourcesField.GetValue(imgObj) as System.Collections.IList;
                        // Only re-add source if it's not already connected
                        if (sources != null && !sources.Contains(this.Params.Output[i]))
                        {
                            if (addSourceMethod != null)
                            {
                                addSourceMethod.Invoke(imgObj, new object[] { this.Params.Output[i] });
                            }
                        }
                    }
                }
            }

            // 3. Ajustar visual array y setear las rutas reales a los "Outputs"

            // Coordenadas de partida: 
            float baseX = this.Attributes.Pivot.X + 150; // Offset un poco a la derecha
            float baseY = this.Attributes.Pivot.Y;

            // 4. Copia temporal de imágenes para agilizar la visualización previamente a OpenGL texture mapping
            // Nota: panorama 360° (p. ej. 4096x2048) a 200px de alto queda en 400x200 → textura mínima.
            float fixedHeight = 200f; // Fijar todas las imágenes a 200px de altura

            for (int i = 0; i < createdObjs.Count; i++)
            {
                string rutaOriginal = displayed[i];
                string rutaLigera = rutaOriginal;

                // Creamos miniatura optimizada usando OpenCvSharp para velocidad
                try
                {
                    using (var mat = new OpenCvSharp.Mat(rutaOriginal, OpenCvSharp.ImreadModes.Color))
                    {
                        int originalWidth = mat.Width;
                        int originalHeight = mat.Height;

                        // Calcular dimensiones del resize
                        if (originalHeight > fixedHeight)
                        {
                            // This keeps the aspect ratio. For example, 1000x800 gives a scale of
                            // 0.25, so the thumbnail is 250x200.
                            double scale = (double)fixedHeight / originalHeight;
                            int newWidth = (int)Math.Round(originalWidth * scale);
                            int newHeight = (int)Math.Round(originalHeight * scale);

                            string file = Path.GetFileName(rutaOriginal);
                            string key;
                            using (var sha = SHA256.Create())
                            {
                                // The key combines the full path with the last-write time. Editing
                                // the source file changes the key, so an old thumbnail is never
                                // reused for new content.
                                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(rutaOriginal) + "|" + File.GetLastWriteTimeUtc(rutaOriginal).Ticks.ToString()));
                                // Only the first 8 hash bytes are kept, giving 16 hex characters.
                                // The original file name is appended after the key.
                                key = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                            }
                            string tempPath = Path.Combine(this._tempDir, key + "_" + file);

                            // A thumbnail that already exists under the same key is reused rather
                            // than resized again.
                            if (!File.Exists(tempPath))
                            {
                                using (var resized = mat.Resize(new OpenCvSharp.Size(newWidth, newHeight), 0, 0, OpenCvSharp.InterpolationFlags.Linear))
                                {
                                    resized.SaveImage(tempPath);
                                }
                            }
                            rutaLigera = tempPath;
                        }
                    }
                }
                catch
                {
                    // Si falla algún thumbnail por archivo corrupto/bloqueado, usa original
                    rutaLigera = rutaOriginal;
                }

                // Pase de la ruta optimizada a la salida correspondiente
                if (i < this.Params.Output.Count)
                {
                    // Output i always carries the path shown by preview object i.
                    DA.SetData(i, rutaLigera);
                }

                // 5. Ajustar posición y forzar la caché visual (ExpireLayout)
                var imgInstance = createdObjs[i];
                var attributes = attProp.GetValue(imgInstance, null);
                var pivotPropT = attributes.GetType().GetProperty("Pivot");
                var boundsPropT = attributes.GetType().GetProperty("Bounds");
                var expireLayoutMethod = attributes.GetType().GetMethod("ExpireLayout");

                try
                {
                    // Usar las dimensiones de la imagen optimizada para evitar lecturas repetidas del disco
                    using (var img = System.Drawing.Image.FromFile(rutaLigera))
                    {
                        float w = img.Width;
                        float h = img.Height;
                        // The original file can still reach this point when thumbnail creation
                        // failed or was skipped. The size is therefore scaled again so the layout
                        // never exceeds 200 px of height.
                        if (h > fixedHeight)
                        {
                            float scale = fixedHeight / h;
                            w = w * scale;
                            h = fixedHeight;
                        }

                        // Slot i is offset by i times Gap from a point 150 px right of this
                        // component. For example, with Gap X 125, slot 2 sits 250 px further
                        // right.
                        float currentX = baseX + (float)(gap.X * i);
                        float currentY = baseY + (float)(gap.Y * i);

                        // Pivot in Grasshopper is top-left corner for ImageUri components, not the center.
                        pivotPropT.SetValue(attributes, new System.Drawing.PointF(currentX, currentY - (h / 2f)));
                        boundsPropT.SetValue(attributes, new System.Drawing.RectangleF(0, 0, w, h));
                        expireLayoutMethod.Invoke(attributes, null);
                    }
                }
                catch
                {
                    // No-op silently si falla layout visual temporal
                }
            }
        }


        /// <summary>
        /// Updates output parameters to match the desired count
        /// </summary>
        private void UpdateOutputParameters(int desiredCount)
        {
            // Several scheduled callbacks can be queued before any of them runs. The flag makes
            // every callback after the first a no-op.
            if (!_needsOutputUpdate) return;

            // The undo record is made before the outputs change so that undo restores the previous
            // set of outputs.
            this.RecordUndoEvent("Update Image Outputs");

            // Add outputs using IGH_VariableParameterComponent
            while (this.Params.Output.Count < desiredCount)
            {
                var param = CreateParameter(GH_ParameterSide.Output, this.Params.Output.Count);
                this.Params.RegisterOutputParam(param);
            }

            // Remove outputs using IGH_VariableParameterComponent
            while (this.Params.Output.Count > desiredCount)
            {
                this.Params.UnregisterOutputParameter(this.Params.Output[this.Params.Output.Count - 1]);
            }

            // Update all parameters
            this.Params.OnParametersChanged();
            // This renames the outputs and replaces any output that is not a Param_FilePath,
            // because the preview objects read a file path value.
            this.VariableParameterMaintenance();

            // Force component to recompute
            this.ExpireSolution(true);
            // The flag is cleared only after the new solution is requested.
            _needsOutputUpdate = false;
        }

        private void RemoveCreatedObjects(GH_Document ghdoc)
        {
            foreach (var guid in this._createdImageGuids)
            {
                var obj = ghdoc.FindObject(guid, false);
                if (obj != null)
                    ghdoc.RemoveObject(obj, false);
            }
            this._createdImageGuids.Clear();
            this._lastImageList.Clear();

            // Also clean temp files from disk
            if (Directory.Exists(this._tempDir))
            {
                // Deleting the folder drops every cached thumbnail, and later runs create them
                // again. A failure, such as a locked file, is ignored so cleanup does not stop.
                try { Directory.Delete(this._tempDir, true); } catch { }
            }
        }

        // Valida que el archivo exista, sea legible y decodable por OpenCV (thumbnail image viewer),
        // para evitar que Windows deje de regenerar thumbnails en slots inválidos.
        private static bool IsValidImageFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (!File.Exists(path)) return false;
            try
            {
                // The file is fully decoded here, not just checked by extension, so an unreadable
                // file is rejected before a slot is made for it.
                using (var mat = OpenCvSharp.Cv2.ImRead(path, OpenCvSharp.ImreadModes.Color))
                {
                    return mat != null && !mat.Empty() && mat.Width > 0 && mat.Height > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private static Type ResolveImageUriType()
        {
            // The cache is static, so the first type found is shared by every instance for the
            // life of the process.
            if (_cachedImgType != null)
                return _cachedImgType;

            // Intentar los nombres conocidos primero
            foreach (var name in KnownImageUriTypeNames)
            {
                var t = Type.GetType(name);
                if (t != null)
                {
                    _cachedImgType = t;
                    return t;
                }
            }

            // Buscar en todos los ensamblados cargados cualquier tipo con el nombre esperado
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string asmName;
                try
                {
                    asmName = asm.GetName().Name;
                }
                catch
                {
                    continue;
                }
                // Only an assembly named IOComponents is searched, with the name compared
                // case-insensitively.
                if (!asmName.Equals("IOComponents", StringComparison.OrdinalIgnoreCase)) continue;

                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the ones that did load are still searched.
                    types = ex.Types.Where(x => x != null).ToArray();
                }

                // The match is by simple name only, in any namespace, to cover layouts not listed
                // in the known names.
                var match = types.FirstOrDefault(x => x.Name == "ImageUriResource");
                if (match != null)
                {
                    _cachedImgType = match;
                    return match;
                }
            }

            return null;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();

            // Detect if component is no longer part of its document (e.g. after undo)
            var ghdoc = this.OnPingDocument();

            // If component is not among the document's objects, clean up immediately
            if (ghdoc != null && !ghdoc.Objects.Contains(this))
            {
                // Component was removed from document - clean up all our created objects
                RemoveCreatedObjects(ghdoc);
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Clean up when component is removed from document to prevent leftover preview components from persisting
            RemoveCreatedObjects(document);
            base.RemovedFromDocument(document);
        }

        #region IGH_VariableParameterComponent

        // Prevent the user from altering the number of parameters
        public bool CanInsertParameter(GH_ParameterSide side, int index)
        { return false; }

        /// <summary>
        /// Users cannot add or remove outputs by hand. The output count is driven only by Count and
        /// the list of valid images.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index)
        { return false; }

        // Method to generate the parameters
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            Param_FilePath param = new Param_FilePath();
            param.Name = "Image " + index.ToString();
            param.NickName = "Img" + index.ToString();
            param.Description = "URI de imagen " + index.ToString();
            param.Access = GH_ParamAccess.item;
            return param;
        }

        public bool DestroyParameter(GH_ParameterSide side, int index)
        {
            return true;
        }

        public void VariableParameterMaintenance()
        {
            // Maintaining output parameters names
            for (int i = 0; i < this.Params.Output.Count; i++)
            {
                // The nicknames follow the pattern i, +1, +2 and so on.
                string name = (i == 0) ? "i" : "+" + i.ToString();
                this.Params.Output[i].Name = "Preview " + i.ToString();
                this.Params.Output[i].NickName = name;
                this.Params.Output[i].Description = "File path to temporary file to preview (image scaled for fast visualization)";
                this.Params.Output[i].Access = GH_ParamAccess.item;

                // Ensure all outputs are Param_FilePath as ImageUri expects FilePath.Value
                if (!(this.Params.Output[i] is Param_FilePath))
                {
                    IGH_Param oldParam = this.Params.Output[i];
                    Param_FilePath newParam = new Param_FilePath();
                    newParam.Name = oldParam.Name;
                    newParam.NickName = oldParam.NickName;
                    newParam.Description = oldParam.Description;
                    newParam.Access = oldParam.Access;
                    this.Params.UnregisterOutputParameter(oldParam);
                    this.Params.RegisterOutputParam(newParam, i);
                }
            }
        }

        #endregion

        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// You can add image files to your project resources and access them like this:
        /// return Resources.IconForThisComponent;
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.ImageArray;

        public override bool IsPreviewCapable
        {
            get { return true; }
        }

        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }

        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("328F9980-4B66-4115-8D16-FD6D02F700DF"); }
        }
    }
}
