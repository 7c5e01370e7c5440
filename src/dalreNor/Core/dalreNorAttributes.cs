/*
 * Declares attributes that either mark fields and properties for configuration handling or attach
 * a text to any code element. The text-carrying attributes return their text only through
 * ToString.
 */
using System;

namespace dalreNor.Core
{
    /// <summary>
    /// A marker with no data. It applies only to properties and fields, at most once per member.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Property | global::System.AttributeTargets.Field)]
    public class gsIncludeInConfig : Attribute
    {
        public gsIncludeInConfig()
        {

        }
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.Property | global::System.AttributeTargets.Field)]
    public class gsSecurityField : Attribute
    {
        public gsSecurityField()
        {
        }
    }
    /// <summary>
    /// Keeps the given text in a private field. ToString is the only way to read it back, so
    /// callers must call ToString on the attribute instance.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.All)]
    public class gsConfigDisplayName : Attribute
    {
        private string Text;
        public gsConfigDisplayName(string Text)
        {
            this.Text = Text;
        }
        public override string ToString()
        {
            return this.Text;
        }
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.All)]
    public class gsConfigSet : Attribute
    {
        private string Text;
        public gsConfigSet(string Text)
        {
            this.Text = Text;
        }
        public override string ToString()
        {
            return this.Text;
        }
    }


    [global::System.AttributeUsage(global::System.AttributeTargets.All)]
    public class gsDisplayName : Attribute
    {
        private string Text;
        public gsDisplayName(string Text)
        {
            this.Text = Text;
        }
        public override string ToString()
        {
            return this.Text;
        }
    }

}
