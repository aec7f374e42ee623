/*
 * Prints a text dump of an object to a TextWriter, Console.Out by default. The public Write
 * overloads create a dumper with a depth limit and call WriteObject. WriteObject prints scalars on
 * one line, walks collections item by item, and prints other objects' public fields and properties
 * as name=value pairs. It then recurses into reference-typed members while level stays below
 * depth. The private Write, WriteLine and WriteTab track pos so that pairs line up on 8-column
 * stops, while level sets the indentation.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;

namespace Gartetix.GartetixX.Tools
{
    public class ObjectDumper
    {
        private TextWriter writer;
        /// <summary>
        /// Column on the current line: Write counts it and WriteLine resets it. WriteIndent writes
        /// straight to writer and does not add to it.
        /// </summary>
        private int pos;
        /// <summary>
        /// Current nesting, two spaces of indent per step. It only rises while below depth, so it
        /// never exceeds depth.
        /// </summary>
        private int level;
        /// <summary>
        /// Maximum nesting. With 0, the default, nested objects and collections show only as "{ }"
        /// or "...".
        /// </summary>
        private int depth;

        public static void Write(object element)
        {
            Write(element, 0);
        }

        public static void Write(object element, int depth)
        {
            Write(element, depth, Console.Out);
        }

        public static void Write(object element, int depth, TextWriter log)
        {
            ObjectDumper dumper = new ObjectDumper(depth) { writer = log };
            // A null prefix prints nothing, since Write ignores null strings.
            dumper.WriteObject(null, element);
        }

        private ObjectDumper(int depth)
        {
            this.depth = depth;
        }

        private void Write(string s)
        {
            if (s != null)
            {
                writer.Write(s);
                pos += s.Length;
            }
        }

        private void WriteIndent()
        {
            for (int i = 0; i < level; i++) writer.Write("  ");
        }

        private void WriteLine()
        {
            writer.WriteLine();
            pos = 0;
        }

        private void WriteTab()
        {
            // Writes two spaces, then pads to the next multiple of 8. Example: at pos 5 it writes
            // to 7, then one more space to 8.
            Write("  ");
            while (pos % 8 != 0) Write(" ");
        }

        private void WriteObject(string prefix, object element)
        {
            // Null, value types and strings are leaves: one indented line with the prefix and the
            // value.
            if (element == null || element is ValueType || element is string)
            {
                WriteIndent();
                Write(prefix);
                WriteValue(element);
                WriteLine();
            }
            else
            {
                // Collections print no header of their own. Each item goes on its own line with
                // the same prefix and level.
                IEnumerable enumerableElement = element as IEnumerable;
                if (enumerableElement != null)
                {
                    foreach (object item in enumerableElement)
                    {
                        // Nested collections show "..." and are expanded one level deeper only
                        // while level is below depth. Strings are excluded because they enumerate
                        // as chars.
                        if (item is IEnumerable && !(item is string))
                        {
                            WriteIndent();
                            Write(prefix);
                            Write("...");
                            WriteLine();
                            if (level < depth)
                            {
                                level++;
                                WriteObject(prefix, item);
                                level--;
                            }
                        }
                        else
                        {
                            WriteObject(prefix, item);
                        }
                    }
                }
                else
                {
                    // The public instance members include methods and events, which the checks
                    // below skip.
                    MemberInfo[] members = element.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance);
                    WriteIndent();
                    Write(prefix);
                    bool propWritten = false;
                    foreach (MemberInfo m in members)
                    {
                        FieldInfo f = m as FieldInfo;
                        PropertyInfo p = m as PropertyInfo;
                        // Indexers need arguments to be read, so they are left out.
                        if (f != null || (p != null && p.GetIndexParameters().Length == 0))
                        {
                            // Every pair after the first is separated by WriteTab, so all pairs
                            // stay on one line.
                            if (propWritten)
                            {
                                WriteTab();
                            }
                            else
                            {
                                propWritten = true;
                            }
                            Write(m.Name);
                            Write("=");
                            Type t = f != null ? f.FieldType : p.PropertyType;
                            // Chosen by declared type: value-type and string members print their
                            // value, collections print "...", and other members print "{ }".
                            if (t.IsValueType || t == typeof(string))
                            {
                                WriteValue(f != null ? f.GetValue(element) : p.GetValue(element, null));
                            }
                            else
                            {
                                if (typeof(IEnumerable).IsAssignableFrom(t))
                                {
                                    Write("...");
                                }
                                else
                                {
                                    Write("{ }");
                                }
                            }
                        }
                    }
                    // The line ends only if some pair was written. An object with none leaves its
                    // indent and prefix on the current line.
                    if (propWritten) WriteLine();
                    // Second pass: each reference-typed member with a non-null value is printed in
                    // full one level deeper, labelled "Name: ".
                    if (level < depth)
                    {
                        foreach (MemberInfo m in members)
                        {
                            FieldInfo f = m as FieldInfo;
                            PropertyInfo p = m as PropertyInfo;
                            if (f != null || (p != null && p.GetIndexParameters().Length == 0))
                            {
                                Type t = f != null ? f.FieldType : p.PropertyType;
                                if (!(t.IsValueType || t == typeof(string)))
                                {
                                    object value = f != null ? f.GetValue(element) : p.GetValue(element, null);
                                    if (value != null)
                                    {
                                        level++;
                                        WriteObject(m.Name + ": ", value);
                                        level--;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// DateTime is checked before other value types so that it prints as the current culture's
        /// short date, dropping the time.
        /// </summary>
        private void WriteValue(object o)
        {
            if (o == null)
            {
                Write("null");
            }
            else if (o is DateTime)
            {
                Write(((DateTime)o).ToShortDateString());
            }
            else if (o is ValueType || o is string)
            {
                Write(o.ToString());
            }
            else if (o is IEnumerable)
            {
                Write("...");
            }
            else
            {
                Write("{ }");
            }
        }
    }
}
