/*
 * Holds the run settings read from an XML file that sits beside the executable. Init must run
 * first to build the file path. Read loads the file only when its last-write time differs from the
 * one stored last time and the file can be opened exclusively. Each setting is the Value attribute
 * of the first element carrying that tag name. Read returns true only when this call loaded the
 * file, so a repeated call on an unchanged file returns false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace GalriTec
{
    class PARXML
    {
        public string fnIN { get; set; }
        public string fnOUTPREV { get; set; }
        public string fnOUT { get; set; }
        public string procExecute { get; set; }
        public int Axe { get; set; }
        public int Plane { get; set; }
        public string ONNXmodel { get; set; }
        public string ONNXlayeronename { get; set; }
        public int ONNXW { get; set; }
        public int ONNXH { get; set; }
        public string PatchMode { get; set; }
        public bool PatchModeShuffle { get; set; }
        public int PatchModePreviewInterval { get; set; }
        public int PatchModeStratifiedNb { get; set; }
        public int SizeNoZone { get; set; }
        public bool ShowPreview { get; set; }
        public bool NormPatch { get; set; }
        public bool NormPatchRobust { get; set; }
        public bool INCX { get; set; }
        public bool OUTCX { get; set; }
        public double FactorDyn { get; set; }
        public bool CPUonly { get; set; }
        public bool OUTnorm { get; set; }
        public bool FastFor512 { get; set; }

        private string fn;
        private FileStream fs;
        private XmlDocument doc = new XmlDocument();

        /// <summary>
        /// TimeFile and TimeFileOld detect changes; since the constructor sets TimeFileOld to the
        /// current time, the first Read almost always sees a difference.
        /// </summary>
        private DateTime TimeFile;
        private DateTime TimeFileOld;
        private bool isupdate;

        public PARXML()
        {
            isupdate = false;
            TimeFile = DateTime.Now;
            TimeFileOld = DateTime.Now;
        }

        public bool Init()
        {
            string AppName;
            // The settings file sits beside the executable and is named after it with "PAR.xml"
            // appended; the path is split on backslashes only, and a bare name finds it in the
            // current folder.
            AppName = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
            fn = Environment.GetCommandLineArgs()[0];
            fn = fn.Substring(0, fn.LastIndexOf('\\') + 1);
            fn = fn + AppName + "PAR.xml";
            return true;
        }

        /// <summary>
        /// On success, TimeFileOld takes the file time so the next call skips an unchanged file. If
        /// parsing throws partway, the settings assigned before the failure keep their new values.
        /// </summary>
        public bool Read()
        {
            TimeFile = GetFileDate(fn);

            if ((TimeFile.Ticks != TimeFileOld.Ticks) && FileIsAccessible(fn))
            {

                try
                {
                    fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    doc.Load(fs);
                    fnIN = GetStrFromTagAttribute(doc, "IN");
                    fnOUTPREV = GetStrFromTagAttribute(doc, "OUTPREV");
                    fnOUT = GetStrFromTagAttribute(doc, "OUT");
                    procExecute = GetStrFromTagAttribute(doc, "procExecute");
                    Axe = GetIntFromTagAttribute(doc, "Axe3D");
                    Plane = GetIntFromTagAttribute(doc, "Plan3D");
                    ONNXmodel = GetStrFromTagAttribute(doc, "ONNXmodel");
                    ONNXlayeronename = GetStrFromTagAttribute(doc, "ONNXlayeronename");
                    ONNXW = GetIntFromTagAttribute(doc, "ONNXW");
                    ONNXH = GetIntFromTagAttribute(doc, "ONNXH");
                    PatchMode = GetStrFromTagAttribute(doc, "PatchMode");
                    PatchModeShuffle = GetBoolFromTagAttribute(doc, "PatchModeShuffle");
                    ShowPreview = GetBoolFromTagAttribute(doc, "ShowPreview");
                    PatchModePreviewInterval = GetIntFromTagAttribute(doc, "PatchModePreviewInterval");
                    PatchModeStratifiedNb = GetIntFromTagAttribute(doc, "PatchModeStratifiedNb");
                    SizeNoZone = GetIntFromTagAttribute(doc, "SizeNoZone");
                    NormPatch = GetBoolFromTagAttribute(doc, "NormPatch");
                    NormPatchRobust = GetBoolFromTagAttribute(doc, "NormPatchRobust");
                    INCX = GetBoolFromTagAttribute(doc, "INCX");
                    OUTCX = GetBoolFromTagAttribute(doc, "OUTCX");
                    FactorDyn = GetDoubleFromTagAttribute(doc, "FactorDyn");
                    CPUonly = GetBoolFromTagAttribute(doc, "CPUonly");
                    OUTnorm = GetBoolFromTagAttribute(doc, "OUTnorm");
                    FastFor512 = GetBoolFromTagAttribute(doc, "FastFor512");

                    TimeFileOld = TimeFile;
                    isupdate = true;

                    fs.Close();
                }
                catch (Exception)
                {
                    isupdate = false;
                    if (fs != null)
                        fs.Close();
                }
            }
            else
            {
                isupdate = false;
            }
            return isupdate;
        }

        /// <summary>
        /// Returns an empty string when the attribute is absent or when the element is null, which
        /// is the case when no element has the requested tag.
        /// </summary>
        private string GetAttribute(XmlNode elem, string AttributeName)
        {
            string val = "";
            try
            {
                XmlAttributeCollection attributes = elem.Attributes;
                if (attributes[AttributeName] != null)
                    val = attributes[AttributeName].Value;
            }
            catch (Exception) { };
            return val;
        }

        private string GetStrFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            return GetAttribute(doc.GetElementsByTagName(TagName)[0], AttributeName);
        }

        /// <summary>
        /// A missing or unparsable value gives 0.
        /// </summary>
        private int GetIntFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            int ret = 0;
            Int32.TryParse(GetStrFromTagAttribute(doc, TagName, AttributeName), out ret);
            return ret;
        }

        private double GetDoubleFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            double ret = 0;
            // Numbers are written with a dot whatever the machine's culture.
            double.TryParse(GetStrFromTagAttribute(doc, TagName, AttributeName), NumberStyles.Float, CultureInfo.InvariantCulture, out ret);
            return ret;
        }

        /// <summary>
        /// Only the exact lowercase text "true" counts as true, so "True" or "1" give false.
        /// </summary>
        private bool GetBoolFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            if (GetStrFromTagAttribute(doc, TagName, AttributeName) == "true")
                return true;
            else return false;
        }

        /// <summary>
        /// Falls back to the current time if reading the file's write time throws.
        /// </summary>
        private DateTime GetFileDate(string fn)
        {
            FileInfo fi = new FileInfo(fn);
            try
            {
                return fi.LastWriteTime;
            }
            catch (Exception) { };
            return DateTime.Now;
        }

        /// <summary>
        /// The open uses FileShare.None, so it fails if the file is missing or another handle has
        /// it open.
        /// </summary>
        private bool FileIsAccessible(string fn)
        {
            try
            {
                FileInfo f = new FileInfo(fn);
                using (f.Open(FileMode.Open, FileAccess.Read, FileShare.None)) { };
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

    }
}
