using System;
using System.Xml.Serialization;

namespace Zensaro.ExtensionMenuLib
{
    #region menu.config schema

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class ExtensionMenuItems
    {

        private ExtensionMenuItemsMenuItem[] menuItemField;

        private string appTagsField;

        [System.Xml.Serialization.XmlElementAttribute("MenuItem")]
        public ExtensionMenuItemsMenuItem[] MenuItem
        {
            get
            {
                return this.menuItemField;
            }
            set
            {
                this.menuItemField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string appTags
        {
            get
            {
                return this.appTagsField;
            }
            set
            {
                this.appTagsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ExtensionMenuItemsMenuItem
    {

        private string nameField;

        private string toolTipTextField;

        private string programFileField;

        private string commandField;

        private string assemblyFileField;

        private string assemblyTypeField;

        private string showModalField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string toolTipText
        {
            get
            {
                return this.toolTipTextField;
            }
            set
            {
                this.toolTipTextField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string programFile
        {
            get
            {
                return this.programFileField;
            }
            set
            {
                this.programFileField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string command
        {
            get
            {
                return this.commandField;
            }
            set
            {
                this.commandField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string assemblyFile
        {
            get
            {
                return this.assemblyFileField;
            }
            set
            {
                this.assemblyFileField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string assemblyType
        {
            get
            {
                return this.assemblyTypeField;
            }
            set
            {
                this.assemblyTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string showModal
        {
            get
            {
                return this.showModalField;
            }
            set
            {
                this.showModalField = value;
            }
        }
    }
    #endregion
}
