/*
 * Holds compiled XSLT stylesheets in a dictionary keyed by id. A stylesheet is compiled from its
 * file the first time its id is added, and it is test-run before it is cached.
 */
using System;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server {

    public class XslCache {
        private Dictionary<string, XslCompiledTransform> mCompiledXslCache;
        /// <summary>
        /// Both flags are false, so the document() function and embedded script blocks are not
        /// enabled for loaded stylesheets.
        /// </summary>
        private XsltSettings mXsltSettings = new XsltSettings(false, false);

        public XslCache() {
            mCompiledXslCache = new Dictionary<string, XslCompiledTransform>();
        }

        public XslCompiledTransform Add(string xslId, string xslFilename) {
            bool entryRetrieved = false;

            // For an id that is already cached, the cached transform is returned and xslFilename
            // is ignored, so a changed file needs Remove before Add.
            if (mCompiledXslCache.ContainsKey(xslId)) {
                entryRetrieved = true;
            }
            else {
                try {
                    Dus.Trace2(xslId);

                    XslCompiledTransform compiledXsl = new XslCompiledTransform();
                    compiledXsl.Load(xslFilename, mXsltSettings, null);

                    // The test run uses a minimal document that holds only an empty JDF root, and
                    // writes into an in-memory stream that is discarded.
                    XDocument doc = new XDocument();
                    doc.Declaration = new XDeclaration("1.0", "utf-8", "");
                    doc.Add(new XElement("JDF"));
                    XPathNavigator xDocNav = doc.CreateNavigator();
                    XmlWriter dummyWriter = new XmlTextWriter(new MemoryStream(), Encoding.UTF8);

                    // Test the transform to prevent the 
                    // "An XsltContext is needed because this Stylesheet uses XPath functions indirectly"-exception
                    // accidentally from occurring.
                    compiledXsl.Transform(xDocNav, dummyWriter);

                    mCompiledXslCache.Add(xslId, compiledXsl);
                    entryRetrieved = true;
                }
                catch (Exception e) {
                    Dus.Trace2(e.ToString());
                }
            }
            if (entryRetrieved) {
                return mCompiledXslCache[xslId];
            }
            else {
                return null;
            }
        }

        public void Remove(string xslId) {
            Dus.Trace2(xslId);
            // Removing an unknown id does nothing.
            mCompiledXslCache.Remove(xslId);
        }

        public XslCompiledTransform Get(string xslId) {
            // Returns null for an unknown id instead of throwing.
            if (mCompiledXslCache.ContainsKey(xslId)) {
                return mCompiledXslCache[xslId];
            }
            else {
                return null;
            }
        }
    }
}
