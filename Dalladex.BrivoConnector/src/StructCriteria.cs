/*
 * Holds one search criterion and builds it into an XML-RPC struct with keyword, logical operator
 * and value entries.
 */
using System;
using CookComputing.XmlRpc;

namespace Dalladex.BrivoConnector
{
    public class StructCriteria
    {
        public StructCriteria()
        {
            Keyword = string.Empty;
            Operator = string.Empty;
            Value = new Object();
            CompareIdStruct = null;
        }

        public string Keyword { get; set; }
        public string Operator { get; set; }
        public Object Value { get; set; }
        public BrivoStructId CompareIdStruct { get; set; }

        public XmlRpcStruct BuildXmlRpcStructure()
        {
            var criteria = new XmlRpcStruct { { Constants.XmlParamKeyword, Keyword }, { Constants.XmlParamLogicalOperator, Operator } };
            // CompareIdStruct wins when set: its own struct becomes the value entry and Value is
            // ignored. Value is used only while CompareIdStruct is null, its default.
            if (CompareIdStruct != null)
            {
                criteria.Add(Constants.XmlParamValue, CompareIdStruct.BuildXmlRpcStructure());
            }
            else
            {
                criteria.Add(Constants.XmlParamValue, Value);
            }
            return criteria;
        }
    }
}
