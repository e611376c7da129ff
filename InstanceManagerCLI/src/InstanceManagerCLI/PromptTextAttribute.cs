/*
 * Defines an attribute holding one string, supplied to its constructor.
 */
using System;

namespace InstanceManagerCLI
{
    internal sealed class PromptTextAttribute : Attribute
    {
        /// <summary>
        /// The private setter leaves the constructor as the only writer.
        /// </summary>
        public string Text { get; private set; }
        public PromptTextAttribute(string Text)
        {
            this.Text = Text;
        }
    }
}
