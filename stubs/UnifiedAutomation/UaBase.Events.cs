// Stand-in for the Unified Automation .NET SDK (UnifiedAutomation.UaBase): event filters, browse paths and tracing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace UnifiedAutomation.UaBase
{
    #region Event filter
    public class EventFilter
    {
        /// <summary>
        /// Only the select clauses are modelled here; the standard EventFilter, whose fields the
        /// SDK class follows, also has a WhereClause, so no filter condition can be given with this
        /// stub.
        /// </summary>
        public List<SimpleAttributeOperand> SelectClauses { get; } = new List<SimpleAttributeOperand>();
    }

    public class EventFilterResult
    {
        public List<StatusCode> SelectClauseResults { get; } = new List<StatusCode>();
    }

    /// <summary>
    /// Selects one event field: an attribute of the node reached by BrowsePath from an event type.
    /// </summary>
    public class SimpleAttributeOperand
    {
        public NodeId TypeDefinitionId { get; set; }
        public uint AttributeId { get; set; }
        /// <summary>
        /// The standard SimpleAttributeOperand also carries an IndexRange, which this stub leaves
        /// out, so a select clause always addresses the whole value.
        /// </summary>
        public List<QualifiedName> BrowsePath { get; } = new List<QualifiedName>();
    }
    #endregion

    #region Browse paths
    /// <summary>
    /// Browse paths in text form: "/Name/2:Name", a name without prefix is in namespace 0.
    /// </summary>
    public static class AbsoluteName
    {
        public static QualifiedName[] ToQualifiedNames(string browsePath, NamespaceTable sourceNamespaceUris, NamespaceTable targetNamespaceUris)
        {
            if (browsePath == null)
                throw new ArgumentNullException(nameof(browsePath));
            List<QualifiedName> names = new List<QualifiedName>();
            foreach (string element in browsePath.Split('/'))
            {
                if (element.Length == 0)
                    continue;
                int colon = element.IndexOf(':');
                ushort index;
                if (colon > 0 && ushort.TryParse(element.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out index))
                {
                    string name = element.Substring(colon + 1);
                    if (index != 0 && sourceNamespaceUris != null && targetNamespaceUris != null)
                    {
                        string uri = sourceNamespaceUris.GetString(index);
                        int target = (uri != null) ? targetNamespaceUris.GetIndex(uri) : -1;
                        if (target < 0)
                            throw new FormatException($"Namespace index {index} in '{browsePath}' is unknown.");
                        index = (ushort)target;
                    }
                    names.Add(new QualifiedName(name, index));
                }
                else
                {
                    names.Add(new QualifiedName(element, 0));
                }
            }
            if (names.Count == 0)
                throw new FormatException($"Empty browse path '{browsePath}'.");
            return names.ToArray();
        }

        public static string ToString(QualifiedName[] browsePath)
        {
            if (browsePath == null)
                return null;
            return string.Concat(browsePath.Select(X => "/" + X.ToString()));
        }
    }
    #endregion

    #region Trace
    public static class TraceBase<TModuleInfo>
    {
        public static void Error(string format, params object[] args)
        {
            Write("Error", null, format, args);
        }

        public static void Error(Exception exception, string format, params object[] args)
        {
            Write("Error", exception, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write("Info", null, format, args);
        }

        private static void Write(string level, Exception exception, string format, object[] args)
        {
            string text = (args != null && args.Length > 0) ? string.Format(CultureInfo.InvariantCulture, format, args) : format;
            Trace.WriteLine($"[{typeof(TModuleInfo).Name}] {level}: {text}{(exception != null ? " - " + exception.Message : string.Empty)}");
        }
    }
    #endregion
}
