/*
 * Rewrites an XPS package in place: it keeps or drops pages of its first fixed document and, when
 * Module1.isautocolor is set and Module1.isColor is not, turns page images and colour values in
 * page markup to gray. buildNewXPSFile drives the work. It writes a new FixedDocument page list
 * into memory and collects the resource targets of dropped pages. It converts images and markup
 * through imagetogray, PNGtoGrayScale, findTextAndHighlight and coltogray, deletes resources used
 * only by dropped pages, and finally overwrites the FixedDocument part. Collist and CollistG are
 * instance state filled by findTextAndHighlight and read back by index while pages are rewritten;
 * nothing clears them, so colours found on earlier pages or earlier calls stay in them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.IO.Packaging;
using System.Windows.Xps.Serialization;
using Microsoft.VisualBasic;

namespace GPrint
{
    public class XPSProcessingUtilities
    {
        /// <summary>
        /// Gray replacements made by coltogray, filled only in step with Collist.
        /// </summary>
        private ArrayList CollistG;
        /// <summary>
        /// Quoted colour strings found in page markup, such as "#FF0000" with its quotes, kept for
        /// the life of the instance.
        /// </summary>
        private ArrayList Collist;

        public XPSProcessingUtilities()
        {
            CollistG = new ArrayList();
            Collist = new ArrayList();
        }

        /// <summary>
        /// Builds a six-digit hex colour without '#' by padding each Hex result to two digits, so
        /// (255, 8, 0) gives FF, 08, 00 and "FF0800". A channel above 255 yields three digits for
        /// that channel. If Hex throws, the empty catch returns strrgb's null default.
        /// </summary>
        public string RGB2HTMLColor(double R, double G, double B )
        {                
                string rs, gs, bs, strrgb = default;
                try
                {
                    rs = Conversion.Hex(R);
                    if (Strings.Len(rs) < 2)
                        rs = "0" + rs;
                    gs = Conversion.Hex(G);
                    if (Strings.Len(gs) < 2)
                        gs = "0" + gs;
                    bs = Conversion.Hex(B);
                    if (Strings.Len(bs) < 2)
                        bs = "0" + bs;
                    strrgb = rs + gs + bs;
                }
                catch (Exception)
                {
                }
                return strrgb;
            }

            /// <summary>
            /// Expects a quoted colour like "#RRGGBB" or "#AARRGGBB" and returns the same quoted
            /// form in gray, keeping any alpha pair. The red, green and blue pairs are read from
            /// the end so both lengths work: for length 9, Mid starts at 3, 5 and 7; for length 11,
            /// at 5, 7 and 9.
            /// </summary>
            public string coltogray( string col)
            {
                string alpha;
                double n3, n2, n1;
                int l;
                l = col.Length;
                alpha = "";
                // Length counts both quotes and the '#', so only an 8-digit ARGB value (length
                // 11) carries an alpha pair at characters 3-4.
                if (l > 9)
                    alpha = Strings.Mid(col, 3, 2);
                // Val with the &H prefix reads the pair as hex, so FF gives 255.
                n1 = Conversion.Val("&H" + Strings.Mid(col, l - 6, 2));
                n2 = Conversion.Val("&H" + Strings.Mid(col, l - 4, 2));
                n3 = Conversion.Val("&H" + Strings.Mid(col, l - 2, 2));
                double grayscale;
                // The weights sum to one, so the result stays within 0..255 and a gray input keeps
                // its level; pure red gives 142.8, which Hex rounds to 8F, so "#FF0000" becomes
                // "#8F8F8F".
                grayscale = n1 * 0.56 + n2 * 0.33 + n3 * 0.11;

                return "\"#" + alpha + RGB2HTMLColor(grayscale, grayscale, grayscale) + "\"";
            }
            /// <summary>
            /// Scans rtb for every occurrence of searchtext and adds each new colour value found
            /// there to Collist, with its gray form in CollistG; it returns nothing and only
            /// changes the lists.
            /// </summary>
            public void findTextAndHighlight( string searchtext, string rtb)
            {
                int strlen = searchtext.Length;
                string colstr;
                int startPos;
                int endPos = rtb.Length;
                colstr = "";
                startPos = 0;
                while (startPos < endPos)
                {
                    // A match is only tried while it would end before the last character;
                    // otherwise the loop ends by pushing startPos past endPos.
                    if (startPos + strlen < endPos)
                    {

                        if (rtb.Substring(startPos, strlen) == searchtext)
                        {
                            // The length is strlen plus the offset of the next quote within the
                            // following eleven characters, minus one: for "#FF0000" the quote
                            // after '#' is at position 8 of the window, giving 2 + 7 = 9, the
                            // whole quoted value. With no quote in the window InStr gives 0 and
                            // colstr shrinks to a single quote, which the pattern below rejects.
                            colstr = rtb.Substring(startPos, strlen + (Strings.InStr(rtb.Substring(startPos + 1, strlen + 9), "\"") - 1));
                            // Only a colour value ('"#' with six or eight hex digits and the closing
                            // quote) is collected. Collist and CollistG stay index-aligned: each
                            // original color string at position j has its gray form at the same j,
                            // and duplicates are added only once.
                            if (Collist.IndexOf(colstr) == -1 && System.Text.RegularExpressions.Regex.IsMatch(colstr, "^\"#([0-9A-Fa-f]{2})?[0-9A-Fa-f]{6}\"$"))
                            {
                                Collist.Add(colstr);
                                CollistG.Add(coltogray(colstr));

                            }

                            // Moving past the match plus one character keeps the same opening
                            // quote from being matched again.
                            startPos = startPos + strlen + 1;

                        }
                        else
                        {
                            startPos = startPos + 1;
                        }

                    }
                    else
                    {
                        startPos = endPos + 1;
                    }

                }
        }

            /// <summary>
            /// Redraws the image through a colour matrix into a 32-bit ARGB bitmap of the same size
            /// and resolution and returns it as PNG bytes.
            /// </summary>
            public MemoryStream PNGtoGrayScale( Stream stream, string Ftype)
            {
                System.Drawing.Imaging.ColorMatrix grayMatrix;
                var img = System.Drawing.Image.FromStream(stream);
                var ia = new System.Drawing.Imaging.ImageAttributes();
                var bmp = new MemoryStream();


                // In a System.Drawing ColorMatrix each row scales one input channel into the
                // output columns, so every output colour channel becomes 0.299R + 0.587G + 0.114B
                // while the fourth row passes alpha through, keeping transparency; pure red at 255
                // comes out near 76 in each channel.
                grayMatrix = new System.Drawing.Imaging.ColorMatrix(
                 new float[][] {
                new float[] {0.299F, 0.299F, 0.299F, 0, 0},
                new float[] {0.587F, 0.587F, 0.587F, 0, 0},
                new float[] {0.114F, 0.114F, 0.114F, 0, 0},
                new float[] {0F, 0F, 0F, 1, 0},
                new float[] {0F, 0F, 0F, 0, 1} });

                ia.SetColorMatrix(grayMatrix);

                System.Drawing.Bitmap newpic = new System.Drawing.Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                newpic.SetResolution(img.HorizontalResolution, img.VerticalResolution);

                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newpic);
                g.DrawImage(img, new System.Drawing.Rectangle(0, 0, newpic.Width, newpic.Height), 0, 0, img.Width, img.Height, System.Drawing.GraphicsUnit.Pixel, ia);
                g.Dispose();
                ia.Dispose();

                // Save leaves the stream position at the end; callers use ToArray, which copies
                // the whole buffer regardless of position.
                newpic.Save(bmp, System.Drawing.Imaging.ImageFormat.Png);
                newpic.Dispose();
                img.Dispose();
                return bmp;


             }
            
            /// <summary>
            /// Same gray redraw as PNGtoGrayScale with 0.3/0.59/0.11 weights, but the new bitmap
            /// keeps the default resolution and the output format is chosen from the upper-case
            /// extension in Ftype. An Ftype matching no branch leaves the returned stream empty.
            /// </summary>
            public MemoryStream imagetogray(Stream stream, string Ftype  )
            {
                System.Drawing.Bitmap grayscaleImage;
                System.Drawing.Imaging.ColorMatrix cm;
                System.Drawing.Graphics g;
                System.Drawing.Imaging.ImageAttributes ia;
                System.Drawing.Image orgimage;
                var bmp = new MemoryStream();
                orgimage = System.Drawing.Image.FromStream(stream);

                grayscaleImage = new System.Drawing.Bitmap(orgimage.Width, orgimage.Height);
                g = System.Drawing.Graphics.FromImage(grayscaleImage);

                cm = new System.Drawing.Imaging.ColorMatrix(
                 new float[][] {
                new float[] {0.3F, 0.3F, 0.3F, 0, 0},
                new float[] {0.59F, 0.59F, 0.59F, 0, 0},
                new float[] {0.11F, 0.11F, 0.11F, 0, 0},
                new float[] {0F, 0F, 0F, 1, 0},
                new float[] {0F, 0F, 0F, 0, 1} });

                ia = new System.Drawing.Imaging.ImageAttributes();
                ia.SetColorMatrix(cm);

                g.DrawImage(orgimage, new System.Drawing.Rectangle(0, 0, orgimage.Width, orgimage.Height), 0, 0, orgimage.Width, orgimage.Height, System.Drawing.GraphicsUnit.Pixel, ia);
                g.Dispose();
                ia.Dispose();
                orgimage.Dispose();

                if (Ftype == ".JPG" || Ftype == ".JPEG")
                    grayscaleImage.Save(bmp, System.Drawing.Imaging.ImageFormat.Jpeg);
                else if (Ftype == ".BMP")
                    grayscaleImage.Save(bmp, System.Drawing.Imaging.ImageFormat.Bmp);
                else if (Ftype == ".PNG")
                    grayscaleImage.Save(bmp, System.Drawing.Imaging.ImageFormat.Png);
                else if (Ftype == ".GIF")
                    grayscaleImage.Save(bmp, System.Drawing.Imaging.ImageFormat.Gif);
                else if (Ftype == ".ICON")
                    grayscaleImage.Save(bmp, System.Drawing.Imaging.ImageFormat.Icon);
                else if (Ftype == ".EMF")
                    grayscaleImage.Save(bmp, System.Drawing.Imaging.ImageFormat.Emf);
                else if (Ftype == ".TIF" || Ftype.ToUpper() == ".TIFF")
                    grayscaleImage.Save(bmp, System.Drawing.Imaging.ImageFormat.Tiff);
                grayscaleImage.Dispose();

                return bmp;

            }


        /// <summary>
        /// Counts pages in the first fixed document only; further documents in the sequence are
        /// ignored, and a package with no document throws InvalidOperationException.
        /// </summary>
        public int getPageCount(string xpsFile)
        {
            using (Package xpsPackage = Package.Open(xpsFile, FileMode.Open, FileAccess.ReadWrite))
            {
                XpsDocument xpsDocument = new XpsDocument(xpsPackage);

                var fixedDocumentReader = xpsDocument.FixedDocumentSequenceReader;
                if (fixedDocumentReader.FixedDocuments.Count == 0)
                    throw new InvalidOperationException("The source XPS file does not contain any documents!!");

                var fixedDocument = fixedDocumentReader.FixedDocuments[0];

                return fixedDocument.FixedPages.Count;
            }
        }

        /// <summary>
        /// Keeps just the listed 1-based page numbers and writes them in pageSet order, so {3, 1}
        /// puts page 3 first and a repeated number lists that page twice.
        /// </summary>
        public void RetainPagesFromXpsFile(string xpsFile, int[] pagesToKeep)
        {
            buildNewXPSFile(xpsFile, pagesToKeep, false);
        }

        /// <summary>
        /// pageRemoval=true means pagesToRemove is the set to drop; the remaining pages keep their
        /// document order.
        /// </summary>
        public void RemovePagesFromXpsFile(string xpsFile, int[] pagesToRemove)
        {
            buildNewXPSFile(xpsFile, pagesToRemove, true);
        }

        /// <summary>
        /// Works in three passes over the pages of the first fixed document. The first writes the
        /// new PageContent list and gathers the resource targets of excluded pages. The second
        /// optionally grays images and markup and takes resources still used by kept pages off the
        /// deletion list. The last deletes what remains. The new FixedDocument XML is built in ms
        /// and written over the original part only at the end.
        /// </summary>
        private void buildNewXPSFile(string xpsFileToProcess, int[] pageSet, bool pageRemoval)
        {
            // Maps a page number string to that page's URI; used only in retain mode.
            Collection pageUriCollection = new Collection();
            // Candidate parts to delete, keyed by target URI string so each target appears once.
            Collection relationshipsCollection = new Collection();

            // Open the selected XPS file
            using (Package xpsPackage = Package.Open(xpsFileToProcess, FileMode.Open, FileAccess.ReadWrite))
            {
                XpsDocument xpsDocument = new XpsDocument(xpsPackage);

                var fixedDocumentReader = xpsDocument.FixedDocumentSequenceReader;
                if (fixedDocumentReader.FixedDocuments.Count == 0)
                    throw new InvalidOperationException("The source XPS file does not contain any documents!!");

                var fixedDocument = fixedDocumentReader.FixedDocuments[0];
                MemoryStream ms = new MemoryStream();
                using (XmlTextWriter newDocumentWriter = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    newDocumentWriter.WriteStartDocument();
                    newDocumentWriter.WriteStartElement("FixedDocument", "http://schemas.microsoft.com/xps/2005/06");

                    // Pages are numbered from 1 here to match pageSet; the reader list is 0-based.
                    for (int i = 1; i <= fixedDocument.FixedPages.Count; i++)
                    {
                        IXpsFixedPageReader p = fixedDocument.FixedPages[i - 1];

                        if (shouldThisPageBeExcluded(i, pageSet, pageRemoval))
                        {
                            PackagePart pp = xpsPackage.GetPart(p.Uri);
                            foreach (PackageRelationship ppr in pp.GetRelationships())
                            {
                                try
                                {
                                    // Adding a key already present throws ArgumentException, which
                                    // is swallowed, so a resource shared by several dropped pages
                                    // is stored once.
                                    relationshipsCollection.Add(ppr.TargetUri, ppr.TargetUri.ToString());
                                }
                                catch (ArgumentException)
                                {
                                }
                            }
                        }
                        else
                        {
                            // this page should NOT be removed from the final document

                            if (pageRemoval) // pageRemoval must be true for this to work
                            {
                                // Source is the page part's URI as the reader reports it, so the
                                // new list points at the existing page parts.
                                newDocumentWriter.WriteStartElement("PageContent");
                                newDocumentWriter.WriteAttributeString("Source", p.Uri.ToString());
                                newDocumentWriter.WriteEndElement();
                            }
                            else
                            {
                                // this is a bit naughty. abusing the collection structure for Key,Item pairing to store the entire collection.
                                // will use this collection next to reconstruct the page sequence when "pageRemoval" is set to false
                                pageUriCollection.Add(p.Uri.ToString(), i.ToString());
                            }
                        }
                    }

                    if (!pageRemoval)
                    {
                        // A number in pageSet that is not a page in the document has no key in
                        // pageUriCollection and makes this lookup throw.
                        foreach (int i in pageSet)
                        {
                            newDocumentWriter.WriteStartElement("PageContent");
                            // Add stored the URI as item under the page number as key, so key "3"
                            // returns the third page's URI.
                            newDocumentWriter.WriteAttributeString("Source", pageUriCollection[i.ToString()].ToString());
                            newDocumentWriter.WriteEndElement();
                        }
                    }

                    // Every page is visited here, dropped ones included, and gray conversion runs
                    // before the exclusion check further down.
                    for (int i = 1; i <= fixedDocument.FixedPages.Count; i++)
                    {
                        IXpsFixedPageReader p = fixedDocument.FixedPages[i - 1];
                        try
                        {

                            PackagePart pp = xpsPackage.GetPart(p.Uri);

                            if (Module1.isautocolor && !Module1.isColor)
                            {
                                foreach (var img in p.Images)
                                {
                                    // The extension is upper-cased so the checks here and in
                                    // imagetogray match regardless of case.
                                    string ftype = Path.GetExtension(img.Uri.ToString()).ToUpper();
                                    if (ftype == ".JPG" || ftype == ".JPEG" || ftype == ".BMP" || ftype == ".PNG" || ftype == ".GIF" || ftype == ".ICON" || ftype == ".EMF" || ftype == ".TIF" || ftype == ".TIFF")
                                    {

                                        byte[] imgData;
                                        // PNG goes through PNGtoGrayScale, which always saves as
                                        // PNG; every other listed type goes through imagetogray
                                        // with its own format.
                                        if (ftype == ".PNG")
                                            imgData = PNGtoGrayScale(img.GetStream(), ftype).ToArray();
                                        else
                                        {
                                            imgData = imagetogray(img.GetStream(), ftype).ToArray();

                                        }
                                        PackagePart ppp = xpsPackage.GetPart(img.Uri);
                                        // FileMode.Create replaces the image part's content, so
                                        // the gray bytes keep the same URI and every page
                                        // referencing it sees the gray version.
                                        Stream s = ppp.GetStream(FileMode.Create);
                                        s.Write(imgData, 0, imgData.Length);
                                    }
                                }
                                XmlReader xReader = p.XmlReader;
                                if (xReader != null)
                                {
                                    while (xReader.Read())
                                    {
                                        // Only the FixedPage element is taken; ReadOuterXml
                                        // returns it whole and moves the reader past it.
                                        if (xReader.Name == "FixedPage")
                                        {
                                            // Encoded line feeds become real line breaks, and xstr
                                            // keeps this text as the base that receives the
                                            // replacements.
                                            string xmlstr = Strings.Replace(xReader.ReadOuterXml(), "&#xA;", Environment.NewLine, 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                            string xstr = xmlstr;
                                            // White values are removed only from the scan copy
                                            // xmlstr, so they are never collected and white stays
                                            // white in xstr.
                                            xmlstr = Strings.Replace(xmlstr, "\"#ffffffff\"", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                            xmlstr = Strings.Replace(xmlstr, "\"#ffffff\"", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                            MemoryStream ms1 = new MemoryStream();
                                            using (XmlTextWriter sWriter = new XmlTextWriter(ms1, Encoding.UTF8))
                                            {
                                                findTextAndHighlight("\"#", xmlstr);
                                                // Each collected colour is replaced by its gray form
                                                // throughout xstr, including colours collected on
                                                // earlier pages.
                                                for (int j = 0; j <= Collist.Count - 1; j++)
                                                {
                                                    xstr = Strings.Replace(xstr, Collist[j].ToString(), CollistG[j].ToString(), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                                }

                                                sWriter.WriteRaw(xstr);
                                            }
                                            byte[] pageData;
                                            // ms1 is read after the using block, so the writer has
                                            // flushed; ToArray still works on a closed
                                            // MemoryStream.
                                            pageData = ms1.ToArray();
                                            // The page part is overwritten with the converted
                                            // markup.
                                            Stream ss = pp.GetStream(FileMode.Create);
                                            ss.Write(pageData, 0, pageData.Length);
                                        }
                                    }
                                }
                            }

                            // Any resource still referenced by a kept page is taken back off
                            // the deletion list, so a resource shared with a kept page survives.
                            if (shouldThisPageBeExcluded(i, pageSet, pageRemoval))
                                continue;
                            foreach (PackageRelationship ppr in pp.GetRelationships())
                            {
                                // we need to remove any resource references found within the selected page
                                // these resources could be images, fonts, thumbnails etc..
                                // we'll remove these from the collection

                                foreach (Uri u in relationshipsCollection)
                                {
                                    // Keys were built from TargetUri.ToString(), so removing by
                                    // u.ToString() finds the same entry.
                                    if (u == ppr.TargetUri) relationshipsCollection.Remove(u.ToString());
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }

                    // finally, remove all unused resources
                    foreach (Uri u in relationshipsCollection)
                    {
                        try
                        {
                            // Targets are relative to the source page, so DeletePart can reject
                            // them with ArgumentException and the fallback below rebuilds a path.
                            xpsPackage.DeletePart(u);
                        }
                        catch (ArgumentException)
                        {
                            // first, strip the "/." from the relative path
                            string relativeURIString = u.OriginalString.Substring(2);
                            // For "../../Resources/a.png", Substring(2) gives
                            // "/../Resources/a.png" and this loop leaves "/Resources/a.png".
                            while (relativeURIString.StartsWith("/.."))
                            {
                                relativeURIString = relativeURIString.Substring(3);
                            }

                            Uri u2relative = new Uri(relativeURIString, UriKind.Relative);
                            xpsPackage.DeletePart(u2relative);


                        }
                    }

                    // Closing the root inside the using means disposal flushes a complete document
                    // into ms.
                    newDocumentWriter.WriteEndElement();
                    newDocumentWriter.WriteEndDocument();
                }

                // Serialize the new FixedDocument to the XPS package
                byte[] newFixedDocumentBuffer = ms.ToArray();

                // ms was read only after the writer was disposed; the FixedDocument part is then
                // replaced with the new page list, and disposing the package at the end of the
                // using saves all changes.
                PackagePart finalfixedDocument = xpsPackage.GetPart(fixedDocument.Uri);
                Stream outStream = finalfixedDocument.GetStream(FileMode.Create);
                outStream.Write(newFixedDocumentBuffer, 0, newFixedDocumentBuffer.Length);
            }
        }

        /// <summary>
        /// Returns true when the page leaves the document: in removal mode when it is in pageSet,
        /// in retain mode when it is not. With pageSet {2, 4}, page 2 gives true for removal and
        /// false for retain; an empty pageSet keeps every page when removing and drops every page
        /// when retaining.
        /// </summary>
        private bool shouldThisPageBeExcluded(int currentPage, int[] pageSet, bool isPageRemoval)
        {
            // will set this to false. if currentPage matches a number from the pageSet, the value will switch to true
            bool result = false;

            // first, check to see if the Page number currently being examined exists in the pageSet
            // if so, the return value will be set to 'true'
            for (int i = 0; i <= pageSet.Length - 1; i++)
            {
                if (pageSet[i] == currentPage)
                {
                    result = true;
                    break;
                }
            }

            // next, we need to account for isPageRemoval bool
            // if this flag is set, we need to revert the meaning back to its original...
            if (isPageRemoval)
                return result;
            else
                // invert results
                return !result;
        }

    }
}
