using System.Collections.Generic;
using System.Linq;

namespace GenLib.Utils
{
    /// <summary>
    /// Type of a validation result item.
    /// </summary>
    public enum ValidationResultType
    {
        Error,
        Warning
    }

    /// <summary>
    /// One finding of a validation.
    /// </summary>
    public class ValidationResultItem
    {
        /// <summary>
        /// Creates a finding about a field.
        /// </summary>
        public ValidationResultItem(ValidationResultType type, string fieldName, string message)
        {
            Type = type;
            FieldName = fieldName;
            Message = message;
        }

        /// <summary>
        /// Error or warning.
        /// </summary>
        public ValidationResultType Type { get; private set; }

        /// <summary>
        /// Name of the field the finding is about.
        /// </summary>
        public string FieldName { get; private set; }

        /// <summary>
        /// Human readable message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Optional category, such as a trailer's prefix.
        /// </summary>
        public string Category { get; set; }
    }

    /// <summary>
    /// The findings of a validation.
    /// </summary>
    public class ValidationResult
    {
        private readonly List<ValidationResultItem> m_items = new List<ValidationResultItem>();

        /// <summary>
        /// Adds a finding.
        /// </summary>
        public void Add(ValidationResultItem item)
        {
            m_items.Add(item);
        }

        /// <summary>
        /// True when any finding is an error.
        /// </summary>
        public bool HasError
        {
            get { return m_items.Any(x => x.Type == ValidationResultType.Error); }
        }

        /// <summary>
        /// The findings of a, then those of b; a null result counts as empty.
        /// </summary>
        public static ValidationResult Combine(ValidationResult a, ValidationResult b, bool skipDuplicates)
        {
            var result = new ValidationResult();
            foreach (var source in new[] { a, b })
            {
                if (source == null)
                {
                    continue;
                }
                foreach (var item in source.m_items)
                {
                    if (!skipDuplicates || !result.m_items.Contains(item))
                    {
                        result.Add(item);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The findings of that category; null gives those with none.
        /// </summary>
        public ValidationResult FilterByCategory(string category)
        {
            var result = new ValidationResult();
            result.m_items.AddRange(m_items.Where(x => x.Category == category));
            return result;
        }

        /// <summary>
        /// The first finding about that field, or null.
        /// </summary>
        public ValidationResultItem FindByFieldName(string fieldName)
        {
            return m_items.FirstOrDefault(x => x.FieldName == fieldName);
        }

        /// <summary>
        /// The error messages, one a line; empty when there is none.
        /// </summary>
        public string GetAllErrorMessages()
        {
            return string.Join("\n", m_items.Where(x => x.Type == ValidationResultType.Error).Select(x => x.Message));
        }
    }
}
