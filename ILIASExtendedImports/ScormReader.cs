/*
 * Reads a zipped test export. The constructor scans entry names, flags whether a test XML and a
 * question XML are present, keeps the question XML text, and then disposes the archive.
 * ParseAufgaben must be called afterwards. It walks the question XML with XPath navigators and
 * builds one task per item element, with name, type, text and maximum points. It stores the result
 * that Aufgaben returns, translating type codes to display names at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using EVRENO.Contracts;

namespace ILIASExtendedImports
{
    class ScormReader
    {
        

        /// <summary>
        /// Text of the question entry. If several entries match, the last one read is kept.
        /// </summary>
        private string XMLData;

        /// <summary>
        /// Stays null until ParseAufgaben runs on a valid archive.
        /// </summary>
        private EVRENO_TestTaskData[] _result;

        /// <summary>
        /// True only when both a "__tst_" and a "__qti_" XML entry were seen.
        /// </summary>
        public bool SeemsValid { get; private set; }

        public ScormReader(Stream m)
        {
            // A stream that is not a zip throws InvalidDataException here, which canUseForFile
            // catches.
            ZipArchive archive = new ZipArchive(m, ZipArchiveMode.Read);
            bool foundTest = false;
            bool foundQTI = false;
            foreach (var item in archive.Entries)
            {
                
                if (item.FullName.EndsWith(".xml"))
                {
                    if (item.FullName.Contains("__tst_"))
                    {
                        foundTest = true;
                    }
                    if (item.FullName.Contains("__qti_"))
                    {
                        foundQTI = true;
                        var stream = item.Open();
                        var sr = new StreamReader(stream);
                        this.XMLData = sr.ReadToEnd();
                        sr.Close();
                    }
                }
            }
            SeemsValid = foundTest & foundQTI;
            archive.Dispose();
        }

        public EVRENO.Contracts.EVRENO_TestTaskData[] Aufgaben
        {
            get { return _result; }
        }

        public bool ParseAufgaben()
        {
            //Assesments lesen...
            if (!SeemsValid) return false;
            List<EVRENO_TestTaskData> res = new List<EVRENO_TestTaskData>();

            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources referenced by the XML are not fetched while
            // loading.
            doc.XmlResolver = null;


            doc.LoadXml(XMLData);

            EVRENO_TestTaskData aufg = null;

            // Navigation starts at the document's third top-level node and visits every section
            // element that follows it.
            XPathNavigator nav = doc.ChildNodes[2].CreateNavigator();
            while (nav.MoveToFollowing("section", ""))
            {
                var elements = nav.CreateNavigator().SelectChildren(XPathNodeType.All);
                
                foreach (XPathNavigator item in elements)
                {
                    if(item.Name == "item")
                    {
                        // Maximal starts at negative infinity to mark that no points have yet been
                        // summed from the scoring rules.
                        aufg = new EVRENO_TestTaskData();
                        aufg.Name = item.GetAttribute("title", "");
                        aufg.Maximal = Double.NegativeInfinity;
                        // From itemmetadata the navigator steps to its first child and reads the
                        // qtimetadatafield elements there. Each field holds a label node followed
                        // by its value node.
                        item.MoveToChild("itemmetadata", "");

                        double points = 0;

                        item.MoveToFirstChild();
                        foreach (XPathNavigator meta in item.SelectChildren("qtimetadatafield", ""))
                        {
                            meta.MoveToFirstChild();
                            if(meta.Value == "QUESTIONTYPE")
                            {
                                meta.MoveToNext();
                                aufg.AufgabenTyp = meta.Value;
                            } else if(meta.Value == "points")
                            {
                                meta.MoveToNext();
                                // Points use German number format, so "2,5" parses as 2.5.
                                NumberFormatInfo nfi = CultureInfo.GetCultureInfo("DE-de").NumberFormat;
                                points = Convert.ToDouble(meta.Value,nfi);
                            }
                        }


                        // Two steps up return the navigator to the item. Likewise, the
                        // presentation descent below goes four levels down and is balanced by four
                        // steps up, so each block starts from the item.
                        item.MoveToParent();
                        item.MoveToParent();

                        item.MoveToChild("presentation", ""); //Inhalt des Fragentextes
                        item.MoveToFirstChild(); //Mat
                        item.MoveToFirstChild(); //MatText
                        item.MoveToFirstChild(); //Mat

                        // Takes the text of the node reached by following first children three
                        // levels below presentation.
                        aufg.Beschreibung = item.Value;
                        
                        item.MoveToParent();
                        item.MoveToParent();
                        item.MoveToParent();
                        item.MoveToParent();

                        // Each respcondition whose setvar has action Add and a non-empty value
                        // adds that value to the maximum. For example, "1" and "1,5" give 2.5,
                        // with the sentinel reset to 0 before the first addition.
                        item.MoveToChild("resprocessing", "");
                        

                        //ok hier is jetzt bei der MaximalPunktzahl angekommen...
                        foreach (XPathNavigator rsc in item.SelectChildren("respcondition",""))
                        {
                             //Attribute xml.lang = "de" action = "Add" 
                            rsc.MoveToChild("setvar","");
                            if(rsc.GetAttribute("action","") == "Add" && rsc.Value.Length > 0)
                            {
                                NumberFormatInfo nfi = CultureInfo.GetCultureInfo("DE-de").NumberFormat;
                                if (Double.IsNegativeInfinity(aufg.Maximal))
                                {
                                    aufg.Maximal = 0;
                                }
                                aufg.Maximal = aufg.Maximal + Convert.ToDouble(rsc.Value, nfi);
                            }
                        }
                        
                        // When no Add setvar had a value, the metadata points are used, or 0 if
                        // none were found.
                        if(Double.IsNegativeInfinity(aufg.Maximal))
                        {
                            aufg.Maximal = points;
                        }
                        res.Add(aufg);

                    }
                }

            }


            

            _result = res.ToArray();
            // Known question type codes are replaced by display names. Any other code, or a
            // missing type, is left unchanged.
            for(int i=0; i< _result.Count(); i++)
            {
                if(_result[i].AufgabenTyp == "IMAGE MAP QUESTION")
                {
                    _result[i].AufgabenTyp = "ImageMap";
                } else if(_result[i].AufgabenTyp == "ORDERING QUESTION")
                {
                    _result[i].AufgabenTyp = "Anordnungsaufgabe";
                } else if(_result[i].AufgabenTyp == "MULTIPLE CHOICE QUESTION")
                {
                    _result[i].AufgabenTyp = "Multiple Choice";
                } else if(_result[i].AufgabenTyp == "SINGLE CHOICE QUESTION")
                {
                    _result[i].AufgabenTyp = "Single Choice";
                } else if(_result[i].AufgabenTyp == "MATCHING QUESTION")
                {
                    _result[i].AufgabenTyp = "Zuordnungsaufgabe";
                } else if(_result[i].AufgabenTyp == "assFlashQuestion")
                {
                    _result[i].AufgabenTyp = "Flash-Aufgabe";
                }
            }


            return true;

        }



    }
}
