/*
 * Generates a Cat1 document by asking Cat1DocumentGeneratorFactory for a generator bound to the
 * caller's object context, running it on that same context, and disposing it afterwards. A flag
 * fixed at construction decides what happens when a DeveloperException escapes. When the flag is
 * off, the exception propagates to the caller. When it is on, the exception becomes a placeholder
 * document that carries an HTML-wrapped error text and no XML.
 */
using System;
using Neo.Core;
using System.Xml.Linq;
using FrameworkBO.Util.Cat1Config;
using cyviRix.Framework.Exceptions;
using PQRSUtil.Cat1.Document;

namespace PQRSUtil.Cat1
{
    /// <summary>
    /// Creates Cat1 documents given a measure, document configuration, and an object context.
    /// </summary>
    public class Cat1DocumentCreator : ICat1DocumentCreator
    {
        /// <summary>
        /// Set only by the constructors and false for the parameterless one, so by default a
        /// DeveloperException reaches the caller.
        /// </summary>
        private readonly bool returnDeveloperExceptionAsErrors;

        public Cat1DocumentCreator()
        {
            this.returnDeveloperExceptionAsErrors = false;
        }

        public Cat1DocumentCreator(bool returnDeveloperExceptionAsErrors)
        {
            this.returnDeveloperExceptionAsErrors = returnDeveloperExceptionAsErrors;
        }

        /// <inheritdoc />
        public Cat1GeneratedDocument GenerateCat1Document(ObjectContext objectContext, Cat1DocumentCreationArguments creationArguments, string hint)
        {
            return GenerateDocument(objectContext, creationArguments, hint);
        }

        private Cat1GeneratedDocument GenerateDocument(ObjectContext objectContext, Cat1DocumentCreationArguments creationArguments, string hint)
        {
            Cat1GeneratedDocument cat1Document;
            try
            {
                var factory = new Cat1DocumentGeneratorFactory();
                // The using block disposes the generator even when GenerateDocument throws, before
                // the catch below runs.
                using (var cat1DocumentGenerator = factory.CreateUsingExistingObjectContext(objectContext, creationArguments, hint))
                {
                    cat1Document = cat1DocumentGenerator.GenerateDocument(objectContext);
                }
            }
            catch (DeveloperException e)
            {
                // Only DeveloperException is caught here; any other exception type propagates
                // whatever this flag says, and the bare throw keeps the original stack trace.
                if (!this.returnDeveloperExceptionAsErrors)
                {
                    throw;
                }

                // The fallback document holds the rule measure Uid and the full error message as
                // its text, null for the XDocument and XElement, and an empty string for the last
                // argument.
                cat1Document = new Cat1GeneratedDocument(
                    string.Format("<html>\nFailed to generate Cat1 Document ListRuleMeasure: {0}. Exception:\n {1} \n</html>", creationArguments.RuleMeasureUid, ErrorMessage.FullErrorMessage(e)),
                    (XDocument)null,
                    (XElement)null,
                    "");
            }

            return cat1Document;
        }
    }
}
