using System.Xml;

#if PocketPC || Smartphone
using OpenNETCF;
#endif

namespace Evmevan.StArc
{
    /// <summary>
    /// Simple wrapper for the Xml Text Reader that provides simpler stream navigation 
    /// </summary>
    public class StArcXmlTextReader : XmlTextReader
    {
        private int currentDepth;

        /// <summary>
        /// Constructor
        /// </summary>
        protected StArcXmlTextReader(string inputUri)
            : base(inputUri)
        {
            this.XmlResolver = null;
            this.DtdProcessing = DtdProcessing.Ignore;
            this.currentDepth = this.Depth;
        }

        public static StArcXmlTextReader Create(string inputUri)
        {
            return new StArcXmlTextReader(inputUri);
        }

        /// <summary>
        /// Find next element 
        /// </summary>
        public bool MoveToNextElement()
        {
            while (Read())
            {
                if (this.NodeType == XmlNodeType.Element)
                {
                    this.currentDepth = this.Depth;
                    return true;
                }
            }
            return false; // Nothing left
        }

        /// <summary>
        /// Move to specified node 
        /// </summary>
        public bool MoveToElement(string name)
        {
            if (this.NodeType == XmlNodeType.Element && this.Name == name)
            {
                this.currentDepth = this.Depth;
                return true;
            }
            while (this.Read() && this.NodeType != XmlNodeType.EndElement)
            {
                if (this.NodeType == XmlNodeType.Element && this.Name == name)
                {
                    this.currentDepth = this.Depth;
                    return true;
                }
            }
            return false; // Not found
        }

        public bool MoveToNextSiblingElement()
        {
            while (this.Read() && (this.Depth >= this.currentDepth))
            {
                if (this.Depth == this.currentDepth && this.NodeType == XmlNodeType.Element)
                {
                    this.currentDepth = this.Depth;
                    return true;
                }
            }
            return false; // Not found
        }

        /// <summary>
        /// Move to first child in current element (if any)
        /// </summary>
        public bool MoveToFirstChildElement()
        {
            do
            {
            } while (this.Read() && ((this.Depth == this.currentDepth) && this.NodeType != XmlNodeType.Element));

            if (this.Depth > currentDepth)
            {
                do
                {
                    if (this.NodeType == XmlNodeType.Element)
                    {
                        currentDepth = this.Depth;
                        return true;
                    }
                }
                while (this.Read() && this.Depth == (this.currentDepth + 1));
            }
            return false; // Not found
        }

        /// <summary>
        /// Move to named child 
        /// </summary>
        public bool MoveToChildElement(string name)
        {
            if (this.MoveToFirstChildElement())
            {
                do
                {
                    if (this.Name == name)
                    {
                        this.currentDepth = this.Depth;
                        return true;
                    }
                }
                while (this.MoveToNextSiblingElement());
            }
            return false; // Not found
        }

    } // class StArcXmlTextReader

} // namespace Evmevan.StArc
