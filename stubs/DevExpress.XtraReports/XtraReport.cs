// Stand-in for DevExpress XtraReports (not served by any registry here; a report renderer is not
// rebuilt). It keeps only the members PrintBridgeService calls: the .repx is read as XML for its
// parameters, and Print sends a plain-text page to the printer as a raw job through CUPS's lp.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DevExpress.XtraReports.Parameters;

namespace DevExpress.XtraReports.Parameters
{
    public class Parameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ParameterCollection : List<Parameter>
    {
        /// <summary>Null for an unknown name.</summary>
        public Parameter this[string name] => this.FirstOrDefault(p => p.Name == name);
    }
}

namespace DevExpress.XtraReports.UI
{
    public class XtraReport : System.ComponentModel.Component
    {
        public object DataSource { get; set; }
        public ParameterCollection Parameters { get; } = new ParameterCollection();
        public bool RequestParameters { get; set; } = true;

        /// <summary>Every element under a Parameters element that has a Name attribute is a parameter.</summary>
        public void LoadLayout(string path)
        {
            Parameters.Clear();
            foreach (var item in XDocument.Load(path).Descendants()
                .Where(e => e.Name.LocalName == "Parameters").Elements())
            {
                var name = (string)item.Attribute("Name");
                if (name != null)
                    Parameters.Add(new Parameter { Name = name });
            }
        }

        /// <summary>One "Name: Value" line per parameter, then one line per data row, sent with lp.</summary>
        public void Print(string printerName)
        {
            var page = new StringBuilder();
            foreach (var p in Parameters)
                page.Append(p.Name).Append(": ").Append(p.Value).Append('\n');
            if (DataSource is DataTable table)
                foreach (DataRow row in table.Rows)
                    page.Append(string.Join(";", row.ItemArray)).Append('\n');

            var psi = new ProcessStartInfo("lp", "-d \"" + printerName + "\" -o raw")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var lp = Process.Start(psi))
            {
                var bytes = new UTF8Encoding(false).GetBytes(page.ToString());
                lp.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                lp.StandardInput.Close();
                var error = lp.StandardError.ReadToEnd();
                lp.StandardOutput.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                    throw new InvalidOperationException("lp: " + error.Trim());
            }
        }
    }
}
