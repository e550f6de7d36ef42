/*
 * Checks that an IPP message carries the attributes each operation requires, and throws
 * ValidationException at the first one that is absent. Each public Validate method builds a list
 * of "Group.name" strings and passes it to CheckRequired. CheckRequired splits off the group
 * prefix, picks the matching attribute collection of the wrapped message and searches it by exact
 * name. The message is held from construction, so the methods can run in any order, and more than
 * once, against its current contents. ValidateAll covers the charset and natural-language
 * attributes common to requests; the per-operation methods do not call it, so running both is up
 * to the caller.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace ElteLix.IppCore
{
    public class IppMessageValidator
    {
        /// <summary>
        /// The message being checked; CheckRequired reads its attribute collections on each call
        /// rather than capturing them at construction.
        /// </summary>
        private readonly IppMessage msg;

        /// <summary>
        /// Stores the message only; nothing is checked until a Validate method runs.
        /// </summary>
        public IppMessageValidator(IppMessage msg)
        {
            this.msg = msg;
        }

        public void ValidateAll()
        {
            // Both names carry the Operation prefix, so they must sit in the operation group; the
            // same attributes placed only among job or printer attributes still fail.
            var universalRequiredAttributes = new[]
            {
                "Operation.attributes-charset",
                "Operation.attributes-natural-language",
            };
            CheckRequired(universalRequiredAttributes);
        }

        public void ValidatePrintJobRequest()
        {
            // Array order decides the error text: if both are missing, the exception names
            // printer-uri, because CheckRequired stops at the first miss.
            var requiredAttributes = new[]
            {
                "Operation.printer-uri",
                "Operation.requesting-user-name",
            };

            var optionalAttributes = new[]
            {
                "Operation.job-name",
                "Operation.ipp-attribute-fidelity",
                "Operation.document-name",
                "Operation.document-format",
                "Operation.document-natural-language",
                "Operation.compression",
                "Operation.job-k-octets",
                "Operation.job-impressions",
                "Operation.job-media-sheets",
            };
            CheckRequired(requiredAttributes);
        }

        public void ValidatePrintJobResponse()
        {
            // The Job prefix confines the search to the job group, so a job-id carried among
            // operation attributes does not satisfy this check.
            var requiredAttributes = new[]
            {
                "Job.job-uri",
                "Job.job-id",
                "Job.job-state",
            };

            var optionalAttributes = new[]
            {
                "Job.job-state-reasons",
                "Job.job-state-message",
                "Job.number-of-intervening-jobs",
            };

            CheckRequired(requiredAttributes);
        }

        public void ValidateGetPrinterAttributesRequest()
        {
            var requiredAttributes = new[]
            {
                "Operation.printer-uri",
                "Operation.requesting-user-name",
            };

            var optionalAttributes = new[]
            {
                "Operation.requested-attributes",
                "document-format",
            };

            CheckRequired(requiredAttributes);
        }

        public void ValidateGetPrinterAttributesResposne()
        {
            // With an empty required list, CheckRequired's loop runs zero times, so this method
            // returns without throwing whatever the message holds.
            string[] requiredAttributes = { };

            var optionalAttributes = new[]
            {
                "printer-uri-supported ",
                "uri-security-supported",
                "printer-name",
                "printer-location",
                "printer-info",
                "printer-more-info",
                "printer-driver-installer",
                "printer-make-and-model",
                "printer-more-info-manufacturer",
                "printer-state",
                "printer-state-reasons",
                "printer-state-message",
                "operations-supported",
                "charset-configured",
                "charset-supported",
                "natural-language-configured",
                "generated-natural-language-supported",
                "document-format-default",
                "document-format-supported",
                "printer-is-accepting-jobs",
                "queued-job-count",
                "printer-message-from-operator",
                "color-supported",
                "reference-uri-schemes-supported",
                "pdl-override-supported",
                "printer-up-time",
                "printer-current-time",
                "multiple-operation-time-out",
                "compression-supported",
                "job-k-octets-supported",
                "job-impressions-supported",
                "job-media-sheets-supported",
            };
            CheckRequired(requiredAttributes);
        }

        public void ValidateCreateJobRequest()
        {
            // Same required pair as the print-job request, checked in the same order, so the same
            // attribute is reported when both are missing.
            var requiredAttributes = new[]
            {
                "Operation.printer-uri",
                "Operation.requesting-user-name",
            };

            var optionalAttributes = new[]
            {
                "Operation.job-name",
                "Operation.ipp-attribute-fidelity",
                "Operation.document-name",
                "Operation.document-format",
                "Operation.document-natural-language",
                "Operation.compression",
                "Operation.job-k-octets",
                "Operation.job-impressions",
                "Operation.job-media-sheets",
            };
            CheckRequired(requiredAttributes);
        }

        public void ValidateCreateJobResposne()
        {
            // Empty required list, so this returns for any message.
            string[] requiredAttributes = { };

            string[] optionalAttributes = { };
            CheckRequired(requiredAttributes);
        }
        public void ValidateSendDocumentRequest()
        {
            // Requires requesting-user-name and then last-document in the operation group;
            // printer-uri is not among the required names here.
            var requiredAttributes = new[]
            {
                "Operation.requesting-user-name",
                "Operation.last-document",
            };

            var optionalAttributes = new[]
            {
                "document-name",
                "document-format",
                "document-natural-language",
                "compression",
                "",
            };
            CheckRequired(requiredAttributes);
        }
        public void ValidateSendDocumentResposne()
        {
            string[] requiredAttributes = { };

            string[] optionalAttributes = { };
            CheckRequired(requiredAttributes);
        }
        public void ValidateCancelJobRequest()
        {
            // A single required name, so any exception from this method names
            // requesting-user-name.
            var requiredAttributes = new[]
            {
                "Operation.requesting-user-name",
            };

            var optionalAttributes = new[]
            {
                "Operation.message",
            };
            CheckRequired(requiredAttributes);
        }

        public void ValidateCancelJobResponse()
        {
        }

        public void ValidateGetJobAttributesRequest()
        {
            var requiredAttributes = new[]
            {
                "Operation.requesting-user-name",
            };

            var optionalAttributes = new[]
            {
                "Operation.requested-attributes",
            };
            CheckRequired(requiredAttributes);
        }
        public void ValidateGetJobAttributesResponse()
        {
            // These names have no dot, so CheckRequired searches the operation, job and printer
            // groups together; job-uri passes wherever the response placed it.
            var requiredAttributes = new[]
            {
                "job-uri",
                "job-id",
                "job-printer-uri",
                "job-name",
                "job-originating-user-name",
                "job-state",
            };

            var optionalAttributes = new[]
            {
                "job-more-info",
                "job-state-reasons",
                "job-state-message",
                "number-of-documents",
                "output-device-assigned",
                "time-at-creation",
                "time-at-processing",
                "time-at-completed",
                "number-of-intervening-jobs",
                "job-message-from-operator",
                "job-k-octets",
                "job-impressions",
                "job-media-sheets",
                "job-k-octets-processed",
                "job-impressions-completed",
                "job-media-sheets-completed",
                "Job.job-priority",
                "Job.job-hold-until ",
                "Job.multiple-document-handling",
                "Job.job-sheets",
                "Job.copies",
                "Job.finishings",
                "Job.page-ranges",
                "Job.sides",
                "Job.number-up",
                "Job.orientation-requested",
                "Job.media",
                "Job.printer-resolution",
                "Job.print-quality",
            };

            CheckRequired(requiredAttributes);
        }

        /// <summary>
        /// Throws ValidationException naming the first required attribute the message lacks. The
        /// prefix before the dot picks the group (Operation, Job, Printer); a name without a known
        /// prefix is looked for in every group.
        /// </summary>
        private void CheckRequired(string[] requiredAttributes)
        {
            foreach (var required in requiredAttributes)
            {
                // IndexOf returns -1 when there is no dot, which yields a null group below and
                // makes Substring(dot + 1) start at 0. For example, "Operation.printer-uri" gives
                // dot 9, group "Operation" and name "printer-uri", while "job-uri" gives dot -1,
                // group null and name "job-uri".
                var dot = required.IndexOf('.');
                var group = dot < 0 ? null : required.Substring(0, dot);
                // Only the first dot splits, so any later dots stay part of the name.
                var name = required.Substring(dot + 1);
                IEnumerable<IppAttribute> attrs;
                switch (group)
                {
                    case "Operation": attrs = msg.OperationAttributes; break;
                    case "Job": attrs = msg.JobAttributes; break;
                    case "Printer": attrs = msg.PrinterAttributes; break;
                    // Reached for a null group and for any unrecognised prefix; for example,
                    // "Foo.bar" searches all three groups for "bar". Concat is lazy, so later
                    // groups are enumerated only while no match has been found in earlier ones.
                    default: attrs = msg.OperationAttributes.Concat(msg.JobAttributes).Concat(msg.PrinterAttributes); break;
                }
                // The match uses string ==, which is ordinal and case-sensitive, so an attribute
                // named "Printer-URI" does not satisfy "printer-uri".
                if (!attrs.Any(a => a.Name == name))
                {
                    // The text quotes the full listed string, including its group prefix, together
                    // with the message's OperationId, so the report shows which group was
                    // searched.
                    throw new ValidationException($"Required attribute '{required}' is missing from {msg.OperationId} message.");
                }
            }
        }
    }
}
