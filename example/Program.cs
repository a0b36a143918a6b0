/*
 * Splits the arguments into dash options and operands, then picks a branch by the first operand's
 * upper-cased extension. An XPS file has its page numbers parsed from the remaining operands, and
 * its page count is printed before and after the pages are kept or dropped. An image is grayed
 * through PNGtoGrayScale for PNG or imagetogray otherwise, and the result is written beside the
 * source. Anything else prints usage and returns 2.
 */
using System;
using System.IO;
using System.Linq;

namespace GPrint
{
    /// <summary>
    /// Example caller of the library, doing what the print program does with it:
    ///   GPrint.Example.exe [-remove] [-gray] FILE.xps PAGE...   keeps (or with -remove drops) the pages
    ///   GPrint.Example.exe IMAGE                                writes IMAGE's gray copy as NAME.gray.EXT
    /// </summary>
    internal static class Program
    {
        private static readonly string[] imageTypes = { ".PNG", ".JPG", ".JPEG", ".BMP", ".GIF", ".TIF", ".TIFF" };

        private static int Main(string[] args)
        {
            string[] options = args.Where(a => a.StartsWith("-")).ToArray();
            string[] operands = args.Where(a => !a.StartsWith("-")).ToArray();
            // With no operands ftype is empty, so neither branch matches and control reaches the
            // usage text; ToUpper lets "a.xps" and "A.XPS" both match.
            string ftype = operands.Length > 0 ? Path.GetExtension(operands[0]).ToUpper() : "";
            var utilities = new XPSProcessingUtilities();

            if (ftype == ".XPS")
            {
                string xpsFile = operands[0];
                // int.Parse throws on a non-numeric page operand, so "f.xps 2 x" ends in an
                // exception rather than the usage text.
                int[] pages = operands.Skip(1).Select(int.Parse).ToArray();
                if (options.Contains("-gray"))
                {
                    // Both flags are set only with -gray and before any page call; otherwise they
                    // are left as they are.
                    Module1.isautocolor = true;
                    Module1.isColor = false;
                }
                Console.WriteLine("pages: " + utilities.getPageCount(xpsFile));
                if (options.Contains("-remove"))
                    utilities.RemovePagesFromXpsFile(xpsFile, pages);
                else
                    utilities.RetainPagesFromXpsFile(xpsFile, pages);
                Console.WriteLine("pages: " + utilities.getPageCount(xpsFile));
                return 0;
            }

            if (imageTypes.Contains(ftype))
            {
                string imageFile = operands[0];
                // For photo.jpg this gives photo.gray.jpg, keeping the source extension's original
                // case.
                string grayFile = Path.ChangeExtension(imageFile, ".gray" + Path.GetExtension(imageFile));
                MemoryStream gray;
                // The source stream is closed once the gray copy is built; only the returned
                // MemoryStream is read afterwards.
                using (Stream image = File.OpenRead(imageFile))
                    gray = ftype == ".PNG" ? utilities.PNGtoGrayScale(image, ftype) : utilities.imagetogray(image, ftype);
                File.WriteAllBytes(grayFile, gray.ToArray());
                Console.WriteLine(grayFile);
                return 0;
            }

            Console.Error.WriteLine("usage: GPrint.Example.exe [-remove] [-gray] FILE.xps PAGE...");
            Console.Error.WriteLine("       GPrint.Example.exe IMAGE (.png .jpg .jpeg .bmp .gif .tif .tiff)");
            return 2;
        }
    }
}
