/*
 * Class-only attribute that attaches an integer class identifier, exposed through the readonly
 * _clsid field.
 */
using System;

namespace SimTargetManagement.Core
{

    [AttributeUsage(AttributeTargets.Class)]
    public class CLSIDAttribute : Attribute
    {
        public readonly int _clsid;
        public CLSIDAttribute(int clsid)
        {
            _clsid = clsid;
        }
    }
}
