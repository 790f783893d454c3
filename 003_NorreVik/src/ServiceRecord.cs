/*
 * Holds an identifier, name and path as three plain get/set properties over private fields, with
 * no validation or defaults beyond the type defaults. LaunchContext keeps one of these in its
 * Session field.
 */
using System;

namespace NorreVik
{
    internal class ServiceRecord
    {
        private Guid id;

        private string name;

        private string path;

        public Guid Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public string Path
        {
            get
            {
                return this.path;
            }
            set
            {
                this.path = value;
            }
        }
    }
}
