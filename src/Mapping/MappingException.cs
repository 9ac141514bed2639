/*
 * Exception for mapping failures that can optionally carry the field mapping involved; Mapping
 * stays null when the text-only constructor is used.
 */
using System;
using synchronizer.Domain.Entity;

namespace synchronizer.Mapping
{
    public class MappingException : Exception
    {
        public FieldMapping Mapping { get; }

        public MappingException(string text)
            :base(text)
        {
        }

        public MappingException(string text, FieldMapping mapping)
            :base(text)
        {
            Mapping = mapping;
        }
    }
}
