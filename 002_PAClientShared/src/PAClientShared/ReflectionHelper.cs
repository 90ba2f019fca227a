/*
 * Reflection helpers for logging and for copying values between objects. PrintNameVal and
 * MiniPrint turn a lambda such as () => key into a name/value string for log calls.
 * FindMethodByName looks up a method by name, and CopyNonNullProps copies differing non-null
 * property values. JsDictToStringyCSharp and SetStringPropFromKVP write dictionary entries into
 * same-named properties or fields, with CoerceToType turning date-named values into DateTime. Most
 * methods catch and log their own exceptions rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace PAClientShared
{
    public class ReflectionHelper
    {
        private static IPALog m_log;
        private static IPALog log
        {
            get { if (m_log == null) { m_log = Logging.GetClassLogger(""); }
                return m_log;
            }
        }

        /// <summary>
        /// Searches public and non-public, instance and static methods and returns the first whose
        /// name is equal by string.CompareTo; with overloads, which one comes first follows
        /// GetMethods' order. Returns null when nothing matches or the lookup throws.
        /// </summary>
        public static MethodInfo FindMethodByName(string method, Type t)
        {
            try
            {
                log.DebugFormat("FindMethodByName "+method);
                MethodInfo[] methods = t.GetMethods(
                    BindingFlags.Public 
                                      | BindingFlags.NonPublic 
                                      | BindingFlags.Instance 
                                      | BindingFlags.Static);
                foreach (var m in methods)
                {
                    if (method.CompareTo(m.Name) == 0)
                    {
                        return m;
                    }
                }
                log.WarnFormat("Method '{0}' not found!",method);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Exception occured in FindMethodByName trying to find {0} on {1}: {2}", method, t, e);
            }
            return null;
        }

        /// <summary>
        /// Short form of PrintNameVal, giving name:value.
        /// </summary>
        public static string MiniPrint<T>(Expression<Func<T>> expr)
        {
            return PrintNameVal(expr,true);
        }
        // based on method at http://stackoverflow.com/questions/6388338/printing-the-var-name-var-value-pairs-of-a-list-perfectly
        // my version accepts a func so we have the ability to get the value of the passed item, handy for elements which are properties
        public static string PrintNameVal<T>(Expression<Func<T>> expr, bool basicFormat = false)
        {
            string s = string.Empty;

            try
            {

                // The lambda body must be a member access; any other shape fails this cast, and
                // the method returns the failure text instead.
                var body = (MemberExpression)expr.Body;

                string val = String.Empty;

                // A captured local is a field on a closure object held in a ConstantExpression, so
                // its value is read straight from that field. A static member (null target) or a
                // field-expression target is read by compiling and invoking the member access.
                // Other targets leave val empty, and a null value makes ToString throw, which
                // yields the failure text.
                if (body.Expression is ConstantExpression)
                    val = ((FieldInfo)body.Member).GetValue(((ConstantExpression)body.Expression).Value).ToString();
                else if (body.Expression==null || body.Expression.GetType().Name.ContainsInsensitive("fieldexpression"))
                    val = Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object))).Compile().Invoke().ToString();

                if (basicFormat)
                {
                    s = String.Format("{0}:{1}",body.Member.Name,val);
                }
                else
                {
                    // Pads the name with dots to a 25-character column: a 3-letter name gets a
                    // space and 21 dots. Names of 25 or more characters get a space and four dots.
                    s= String.Format("PRTVAL: {0}{1}-->{2}<--", body.Member.Name,
                        body.Member.Name.Length < 25 ? " ".PadRight(25 - body.Member.Name.Length, '.') : " ".PadRight(5, '.'),
                        val);
                    
                }
            }
            catch (Exception e)
            {
                s = string.Format("{0} failed: {1} ", new StackFrame().GetMethod().Name, e.Message);
            }
            return s;
        } // end print

        /// <summary>
        /// Each public property of the source's type is read from both objects, so the target must
        /// have those same properties. Null source values are skipped, and values equal by Equals
        /// are left alone; the rest are written. An exception partway through stops the loop, and
        /// properties already copied stay copied.
        /// </summary>
        public static void CopyNonNullProps(Object fromObject, Object toObject)
        {
            try
            {
                PropertyInfo[] pInfosFrom = fromObject.GetType().GetProperties();
                var existingPropsTo = fromObject.GetType().GetProperties().Select(property => property.Name);
                foreach (PropertyInfo pFrom in pInfosFrom)
                {
                    object propFromVal = pFrom.GetValue(fromObject, null);
                    log.InfoFormat("null for {0} is {1}", pFrom.Name, (propFromVal == null).ToString());
                    if (propFromVal != null)
                    {
                        object pExistingVal = pFrom.GetValue(toObject, null);
                        if (!propFromVal.Equals(pExistingVal))
                        {
                            
                            log.InfoFormat("DEBUG -> Copying property {0} for {1}. New value is =>{2}<=", pFrom.Name, fromObject.GetType().ToString(), propFromVal.ToString());
                            pFrom.SetValue(toObject, propFromVal, null);
                            // This check runs after the value is written, so the warning is logged
                            // but the overwrite stands; for a value-type ID the old value is never
                            // null, so any change warns.
                            if (pFrom.Name == "ID")
                            {
                                if (pExistingVal != null)
                                {
                                    EH.StdLog("DEV MISTAKE - updating ID for existing object is a bad idea ", log,
                                        70000,null,true,null,
                                        ReflectionHelper.PrintNameVal(() => propFromVal), 
                                        ReflectionHelper.PrintNameVal(() => pExistingVal));
                                }
                                

                            }
                        }
                    }
                    
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
        } // end copy

        /// <summary>
        /// Writes every key to a member of the same name, including null or empty values.
        /// </summary>
        public static void  JsDictToStringyCSharp(object parent, Dictionary<string, Object> jsObject, bool useToString = true)
        {
            foreach(string s in jsObject.Keys)
            {
                SetStringPropFromKVP(parent, s, s, jsObject, true,useToString);
            }
        }

        /// <summary>
        /// Prefers a property named propName and falls back to a public field. A property without a
        /// setter is skipped quietly, while a name matching neither is logged. When
        /// setEvenIfNullOrEmpty is false, an empty string form skips the write. A null value throws
        /// when its string form is taken, and the exception is logged.
        /// </summary>
        public static void SetStringPropFromKVP(object parent, string propName, string key, Dictionary<string, Object> jsObject, bool setEvenIfNullOrEmpty, bool useToString = true)
        {

            try
            {
                if (jsObject.ContainsKey(key))
                {
                    if (setEvenIfNullOrEmpty || !jsObject[key].ToString().IsNullEmpty())
                    {
                        Type type = parent.GetType();
                        PropertyInfo pInf = type.GetProperty(propName);
                        if (pInf != null)
                        {
                            if (pInf.SetMethod != null)
                            {
                                // useToString stores the string form; otherwise the raw object is
                                // stored, so its type must fit the property.
                                object o = useToString ? jsObject[key].ToString() : (object)jsObject[key];
                                CoerceToType(propName, jsObject[key], ref o);
                                pInf.SetValue(parent, o, null);
                            }
                        }
                        else{
                            FieldInfo field = type.GetField(propName);
                            if (field != null)
                            {
                                object o = useToString ? jsObject[key].ToString() : (object)jsObject[key];
                                CoerceToType(propName, jsObject[key], ref o);
                                field.SetValue(parent, o);
                            }
                            else{

                                EH.StdLog("Reflection failed",log,70000,null,true,null,
                                    ReflectionHelper.PrintNameVal(() => propName));
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e, 
                    ReflectionHelper.PrintNameVal(() => key),ReflectionHelper.PrintNameVal(() => propName));
            }
            
        }

        /// <summary>
        /// Changes only names that contain date but not formatted, ignoring case: StartDate gets
        /// Convert.ToDateTime of the raw value, while FormattedDate keeps the value given. If
        /// conversion fails, the error is logged and coerced keeps its earlier value, which the
        /// caller still sets.
        /// </summary>
        private static void CoerceToType(string propName, object val, ref object coerced)
        {
            try
            {
                if (propName.ContainsInsensitive("date") &&!propName.ContainsInsensitive("formatted"))
                {
                    coerced = Convert.ToDateTime(val);
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log,e, ReflectionHelper.PrintNameVal(()=>val),
                    ReflectionHelper.PrintNameVal(()=>propName));
            }

        }
    } // end class
} // end namespace
