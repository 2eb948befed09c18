/*
 * Inventor helpers for export. They find a model name among the open documents, locate a part
 * occurrence's transform within an assembly, and convert Inventor matrices into vim.Transform_d.
 * GetPartTransform walks occurrences through GetCO_Transform, which recurses into sub-occurrences.
 * The two converters differ only in how the first twelve matrix values map to the basis vectors.
 */
using Inventor;
using System;
using System.Windows.Media.Media3D;

namespace Evvirel
{
    internal class Utils
    {
        // try to get actual project name for an converting document
        public static string GetModelPath()
        {
            // Picks the active document if it is an assembly (.iam), else the first open assembly,
            // else the active document itself. Returns null when there is no add-in site or no
            // active document.
            string model_name = null;
            ApplicationAddInSite app_site = Export.m_appSite;
            if (app_site != null && app_site.Application.ActiveDocument != null)
            {
                //к какой - то из сборок
                if (System.IO.Path.GetExtension(app_site.Application.ActiveDocument.FullDocumentName).ToLower() == @".iam")
                {
                    model_name = System.IO.Path.GetFileName(app_site.Application.ActiveDocument.FullDocumentName);
                }
                else //к какой-либо детали, без сборок
                {
                    foreach (Document doc in app_site.Application.Documents)
                        if (System.IO.Path.GetExtension(doc.FullDocumentName.ToLower()) == @".iam")
                        {
                            model_name = System.IO.Path.GetFileName(doc.FullDocumentName);
                            break;
                        }
                }
                if (string.IsNullOrEmpty(model_name))
                    model_name = System.IO.Path.GetFileName(app_site.Application.ActiveDocument.FullDocumentName);
            }
            return model_name;
        }
        
        public static Matrix GetPartTransform(String name)
        {
            // Assembly names are not looked up.
            if (System.IO.Path.GetExtension(name).ToLower()== @".iam")
                return null;
            Matrix res = null;
            AssemblyDocument assemblyDocument = GetAssembyDocument();
            if (assemblyDocument != null)
            {
                // The first occurrence, searched depth-first, whose referenced full document name
                // equals name exactly decides the result; null if none matches.
                foreach (ComponentDefinition comp_def in assemblyDocument.ComponentDefinitions)
                {
                    foreach (ComponentOccurrence comp in comp_def.Occurrences)
                    {
                        res = GetCO_Transform(comp, name);
                        if (res != null)
                            return res;

                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Checks the occurrence itself before its sub-occurrences, so on each branch the
        /// shallowest match wins.
        /// </summary>
        private static Matrix GetCO_Transform(ComponentOccurrence co, string name)
        {
            if (co.ReferencedDocumentDescriptor != null && co.ReferencedDocumentDescriptor.FullDocumentName == name)
                return co.Transformation;
            foreach(ComponentOccurrence sub_co in co.SubOccurrences)
            {
                Matrix res = GetCO_Transform(sub_co, name);
                if (res != null)
                    return res;
            }
            return null;
        }

        /// <summary>
        /// GetMatrixData fills 16 values. Each basis vector takes one index from each of the first
        /// three groups of four: X from 0, 4, 8; Y from 1, 5, 9; Z from 2, 6, 10. The origin comes
        /// from Translation, not from the array.
        /// </summary>
        public static vim.Transform_d ConvertTransformToEvvirel(Inventor.Matrix m)
        {

            double[] arr = new double[16];
            m.GetMatrixData(ref arr);

            vim.Transform_d tr = new vim.Transform_d()
            {
                BasisX = new vim.Vector3d()
                {
                    x = arr[0],
                    y = arr[4],
                    z = arr[8]
                },
                BasisY = new vim.Vector3d()
                {
                    x = arr[1],
                    y = arr[5],
                    z = arr[9]
                },
                BasisZ = new vim.Vector3d()
                {
                    x = arr[2],
                    y = arr[6],
                    z = arr[10]
                },
                Orig = new vim.Vector3d()
                {
                    x = m.Translation.X,
                    y = m.Translation.Y,
                    z = m.Translation.Z
                }
                
            };
            return tr;
        }

        /// <summary>
        /// Same as ConvertTransformToEvvirel, but each basis vector takes three consecutive values
        /// (0-2, 4-6, 8-10). This is the transpose of that method's 3x3 part.
        /// </summary>
        public static vim.Transform_d ConvertTransformToEvvirel90(Inventor.Matrix m)
        {

            double[] arr = new double[16];
            m.GetMatrixData(ref arr);

            vim.Transform_d tr = new vim.Transform_d()
            {
                BasisX = new vim.Vector3d()
                {
                    x = arr[0],
                    y = arr[1],
                    z = arr[2]
                },
                BasisY = new vim.Vector3d()
                {
                    x = arr[4],
                    y = arr[5],
                    z = arr[6]
                },
                BasisZ = new vim.Vector3d()
                {
                    x = arr[8],
                    y = arr[9],
                    z = arr[10]
                },
                Orig = new vim.Vector3d()
                {
                    x = m.Translation.X,
                    y = m.Translation.Y,
                    z = m.Translation.Z
                }

            };
            return tr;
        }

        private static AssemblyDocument GetAssembyDocument()
        {         
            return null;
        }

        public static Box GetAssemblyBoundingBox()
        {
            return null;
        }
    }
}
