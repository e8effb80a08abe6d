/*
 * Documents a member or type for the host's editors: a display name and a description.
 */
using System;

namespace SimpleCore
{
    public class DocumentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
