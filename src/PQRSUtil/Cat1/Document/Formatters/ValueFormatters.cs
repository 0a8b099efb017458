/*
 * Maps placeholder keys such as ##PHONE## to formatting functions and applies the matching one to
 * a value. The table is built on the first FormatValue call. Lookup upper-cases the key, so
 * lower-case keys still match the upper-case entries. An unknown key returns an empty string with
 * no event. A caught failure also returns an empty string and publishes a FormatErrorEventMessage
 * that carries the caller's error text together with the key and value, provided an event
 * aggregator was given.
 */
using System;
using System.Collections.Generic;
using cyviRix.Framework.Interfaces;
using PQRSUtil.Cat1.Utility;

namespace PQRSUtil.Cat1.Document.Formatters
{
    internal class ValueFormatters
    {
        /// <summary>
        /// Null until LoadDictionary runs; each function takes the value and the caller's error
        /// message.
        /// </summary>
        private Dictionary<string, Func<string, string, string>> dictionary;
        private readonly IEventAggregator eventAggregator;

        public ValueFormatters(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;
        }

        public string FormatValue(string key, string valueToFormat, string errMsg = "")
        {
            if (dictionary == null) LoadDictionary();

            Func<string, string, string> func;

            // For example, ##upper## becomes ##UPPER## and matches. A null key throws from ToUpper
            // before the try block, so it is not caught.
            if (!dictionary.TryGetValue(key.ToUpper(), out func))
                return "";

            try
            {
                // DynamicInvoke wraps an exception thrown inside a lambda in
                // TargetInvocationException, so formatter failures are caught by that handler
                // below rather than by the FormatException one.
                return (string)func.DynamicInvoke(valueToFormat, errMsg);
            }
            catch (FormatException)
            {
                FormatErrorEventMessage m = new FormatErrorEventMessage(errMsg, string.Format("Key {0} Value {1}", key, valueToFormat));
                OnError(m);
                return "";
            }
            catch (ArgumentException)
            {
                FormatErrorEventMessage m = new FormatErrorEventMessage(errMsg, string.Format("Key {0} Value {1}", key, valueToFormat));
                OnError(m);
                return "";
            }
            catch (System.Reflection.TargetInvocationException)
            {
                FormatErrorEventMessage m = new FormatErrorEventMessage(errMsg, string.Format("Key {0} Value {1}", key, valueToFormat));
                OnError(m);
                return "";
            }
            catch (ApplicationException)
            {
                FormatErrorEventMessage m = new FormatErrorEventMessage(errMsg, string.Format("Key {0} Value {1}", key, valueToFormat));
                OnError(m);
                return "";
            }
        }

        private void LoadDictionary()
        {
            // Formatters that need the error text or the event aggregator are created per call
            // with e; the remaining lambdas ignore e. RESULTHIGH and RESULTLOW split a range on
            // '-': for example, 3.5-7.2 gives 7.2 and 3.5, while a value with no '-' gives an
            // empty high and the whole value as low.
            dictionary = new Dictionary<string, Func<string, string, string>> {
                {"##DATEBETWEEN##", (v, e)=> {return new DateBetweenFormatter(eventAggregator, e).Format(v);}},                        
                {"##DATETIME##", (v, e)=> {return new DateTimeFormatter("yyyyMMddHHmmss").FormatReturnValueToFormatOnError(v);}},                     
                {"##DATETIME_WITHHIPHEN##", (v, e)=> {return new DateTimeFormatter("yyyy-MM-ddTHH:mm:ss").FormatReturnValueToFormatOnError(v);}},                     
                {"##DATE_ONLY##", (v, e)=> {return new DateTimeFormatter("yyyyMMdd").FormatReturnValueToFormatOnError(v);}},                     
                {"##DATE_ONLY_WITHHIPHEN##", (v, e)=> {return new DateTimeFormatter("yyyy-MM-dd").FormatReturnValueToFormatOnError(v);}},                     
                {"##FORMAT_DATETIME##", (v, e)=> {return new DateTimeFormatter("yyyyMMddHHmmss").Format(v);}},                     
                {"##FORMAT_DATETIME_WITHHIPHEN##", (v, e)=> {return new DateTimeFormatter("yyyy-MM-ddTHH:mm:ss").Format(v);}},                                        
                {"##FORMAT_DATE_ONLY##", (v, e)=> {return new DateTimeFormatter("yyyyMMdd").Format(v);}},        
                {"##FORMAT_DATE_ONLY_WITHHIPHEN##", (v, e)=> {return new DateTimeFormatter("yyyy-MM-dd").Format(v);}},                                                                
                {"##ETIN##", (v, e)=> {return v;}},                        
                {"##GMTDATETIME##", (v, e) => {return new DateTimeFormatter("yyyy-MM-ddTHH:mm:ssZ").Format(v);}},
                {"##HEIGHT_ENGLISH_UNIT##", (v, e)=> {return new HeightEnglishUnitFormatter( eventAggregator, e).Format(v); }},      
                {"##LOWER##", (v, e)=> {return v.ToLower();}},
                {"##NPI##", (v, e)=> {return v;}},  
                {"##PHONE##", (v, e)=> {return new PhoneFormatter(eventAggregator, e).Format(v);}},
                {"##PREGNANCY##", (v, e)=> {return new PregnacyFormatter(eventAggregator, e).Format(v);}},
                {"##REMOVESPACE##", (v, e)=> {return v.Replace(" ", "");}},
                {"##RESULTHIGH##", (v, e)=> {var x = v.Split(new char[] {'-'}); return  x.Length > 1 ? x[1] : "";}},
                {"##RESULTLOW##", (v, e)=> {return v.Split(new char[] {'-'})[0];}},
                {"##RTFTOTXT##", (v, e)=> {return new RtfToTextFormatter(eventAggregator, e).Format(v);}},                                                                
                {"##SSN##", (v, e)=> {return v.Replace("-", "");}},             
                {"##UPPER##", (v, e)=> {return v.ToUpper();}},
                {"##WEIGHT_ENGLISH_UNIT##",  (v, e)=> {return new WeightEnglishUnitFormatter( eventAggregator, e).Format(v); } },  
            };
        }

        /// <summary>
        /// With no aggregator, errors are dropped silently and the caller only sees the empty
        /// string.
        /// </summary>
        protected void OnError(FormatErrorEventMessage eventMsg)
        {
            if (eventAggregator == null)
                return;

            eventAggregator.Publish(eventMsg);
        }
    }
}
