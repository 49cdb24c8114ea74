/*
 * Applies the values in the embedded .resources file of an object's type to that object and to the
 * components held in its fields. The file named for the current culture is tried first, then the
 * type's neutral file. Its keys are only listed, and the values are read through a
 * ComponentResourceManager for the type. Each field's component is matched to keys by its Name, by
 * a property that returns it, or by the field name, and list properties are filled item by item.
 * The object's own keys use the "$this" prefix, and layout is suspended during the pass and
 * resumed after it.
 */
namespace ResourceLoading
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Windows.Forms;

    public static class ControlLocalizer
    {
        public static void load_resources(object inst)
        {
            Type type = inst.GetType();
            MethodInfo getter = null;
            // Layout stays suspended while properties change, so the form lays out once; the
            // finally block resumes it even when loading throws.
            if (inst is Control)
            {
                ((Control) inst).SuspendLayout();
            }
            try
            {
                CultureInfo currentCulture = CultureInfo.CurrentCulture;
                // For ConfigForm under culture de-DE this is
                // "Touch_InCall_Screen_Tweak.ConfigForm.de-DE.resources"; a parent culture such as
                // de is never tried, and the lookup drops straight to the neutral file.
                string name = type.FullName + "." + currentCulture.Name + ".resources";
                Stream manifestResourceStream = type.Assembly.GetManifestResourceStream(name);
                if (manifestResourceStream == null)
                {
                    manifestResourceStream = type.Assembly.GetManifestResourceStream(type.FullName + ".resources");
                }
                // With neither file embedded nothing is applied, and the method only suspends and
                // resumes the object's layout.
                if (manifestResourceStream != null)
                {
                    ResourceSet resourceSet = new ResourceSet(manifestResourceStream);
                    // Only the keys are kept, as a set for the ContainsKey checks below; the
                    // values are read later through the resource manager, so the set is closed at
                    // once.
                    IDictionaryEnumerator enumerator = resourceSet.GetEnumerator();
                    Hashtable resourceKeys = new Hashtable();
                    while (enumerator.MoveNext())
                    {
                        resourceKeys.Add(enumerator.Key, null);
                    }
                    resourceSet.Close();
                    if (resourceKeys.Count != 0)
                    {
                        int index;
                        // DeclaredOnly limits the pass to fields declared by the type itself, so
                        // fields inherited from base classes such as Form are not matched to keys.
                        FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        for (index = 0; index < fields.Length; index++)
                        {
                            FieldInfo field = fields[index];
                            // Field controls that have children are suspended here and resumed by
                            // the last loop, so setting many properties on a container does not
                            // lay it out each time.
                            if (field.FieldType.IsClass)
                            {
                                object value = field.GetValue(inst);
                                if ((value != null) && (value is Control))
                                {
                                    Control control = (Control) value;
                                    if (control.Controls.Count > 0)
                                    {
                                        control.SuspendLayout();
                                    }
                                }
                            }
                        }
                        ComponentResourceManager resources = new ComponentResourceManager(type);
                        for (index = 0; index < fields.Length; index++)
                        {
                            FieldInfo field = fields[index];
                            // Fields marked NonSerialized and value-type fields are never
                            // localized.
                            if (!field.IsNotSerialized && field.FieldType.IsClass)
                            {
                                object component = field.GetValue(inst);
                                if (component != null)
                                {
                                    string componentName = null;
                                    // The component's own Name property comes first; ConfigForm
                                    // sets each control's Name to its field name, so both lookups
                                    // agree there.
                                    PropertyInfo property = component.GetType().GetProperty("Name", typeof(string));
                                    if (property != null)
                                    {
                                        componentName = (string) property.GetValue(component, null);
                                    }
                                    if ((componentName == null) || (componentName == ""))
                                    {
                                        // Without a name, a property of the type lends its name if
                                        // its getter takes no arguments, returns exactly the
                                        // component's type and hands back this very instance; the
                                        // first such property wins.
                                        PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                                        for (int i = 0; i < properties.Length; i++)
                                        {
                                            getter = properties[i].GetGetMethod(true);
                                            if (((getter != null) && (getter.ReturnType == component.GetType())) && (getter.GetParameters().Length == 0))
                                            {
                                                object result = getter.Invoke(inst, null);
                                                if (result == component)
                                                {
                                                    componentName = properties[i].Name;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    if ((componentName == null) || (componentName == ""))
                                    {
                                        // The field name is the last resort, so every non-null
                                        // component ends up with a name to look keys up under.
                                        componentName = field.Name;
                                    }
                                    if ((componentName != null) && (componentName != ""))
                                    {
                                        try
                                        {
                                            // ApplyResources sets each property that has a
                                            // "name.Property" key, such as Save.Text for the
                                            // component named Save; a failure is shown in a
                                            // message box and the list pass below still runs.
                                            resources.ApplyResources(component, componentName);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.Message);
                                        }
                                        PropertyDescriptorCollection props = TypeDescriptor.GetProperties(component);
                                        for (int j = 0; j < props.Count; j++)
                                        {
                                            PropertyDescriptor descriptor = props[j];
                                            try
                                            {
                                                object propertyValue = descriptor.GetValue(component);
                                                if (propertyValue is IList)
                                                {
                                                    for (int k = 0; k < ((IList) propertyValue).Count; k++)
                                                    {
                                                        // Item 0 uses name.Property and later items append
                                                        // their index; for a combo box Mode with three items
                                                        // the keys are Mode.Items, Mode.Items1 and
                                                        // Mode.Items2. Only existing items are replaced, so
                                                        // the list never grows.
                                                        string key = componentName + '.' + descriptor.Name;
                                                        if (k > 0)
                                                        {
                                                            key = key + k.ToString();
                                                        }
                                                        if (resourceKeys.ContainsKey(key))
                                                        {
                                                            try
                                                            {
                                                                // A value that cannot be read or stored leaves that
                                                                // item unchanged, and the loop goes on.
                                                                object item = resources.GetObject(key);
                                                                ((IList) propertyValue)[k] = item;
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        try
                        {
                            // Keys starting with "$this." set the object's own properties, such as
                            // its Text; a failure here is passed over.
                            resources.ApplyResources(inst, "$this");
                        }
                        catch
                        {
                        }
                        if (resourceKeys.ContainsKey("$this.AutoScaleDimensions"))
                        {
                            object scaleValue = resources.GetObject("$this.AutoScaleDimensions");
                            // A Size value is widened to SizeF, so Size(96, 96) becomes SizeF(96,
                            // 96); a value of any other type leaves the dimensions unchanged.
                            if (scaleValue is Size)
                            {
                                ((ContainerControl)inst).AutoScaleDimensions = new SizeF(((Size)scaleValue).Width, ((Size)scaleValue).Height);
                            }
                        }
                        for (index = 0; index < fields.Length; index++)
                        {
                            FieldInfo field = fields[index];
                            if (field.FieldType.IsClass)
                            {
                                object value = field.GetValue(inst);
                                if ((value != null) && (value is Control))
                                {
                                    Control control = (Control) value;
                                    if (control.Controls.Count > 0)
                                    {
                                        // false defers layout; the object's own ResumeLayout in
                                        // the finally block follows, also without forcing a
                                        // layout.
                                        control.ResumeLayout(false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (inst is Control)
                {
                    ((Control) inst).ResumeLayout(false);
                }
            }
        }
    }
}
