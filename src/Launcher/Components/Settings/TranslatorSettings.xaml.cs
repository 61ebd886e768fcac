/*
 * A WPF settings panel that edits translator options kept as attributes in an XML file, whose path
 * and composition mode come from CustomLauncherSettings.Singleton. The constructor reads those two
 * values and copies the Eye, Menu and FrameLock attributes into dependency properties. Only then
 * does it make itself the DataContext. Save writes the properties back into the same elements,
 * creating any that are missing, turns composition off when an instance uses a stereo output, and
 * copies FrameLock to every instance setting. Edits from bindings and preset buttons only raise
 * static flags on SettingsDialog.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Collabo;
using Launcher.Dialogs;
using Launcher.Models;

namespace Launcher.Components.Settings
{
    /// <summary>
    /// Lógica de interacción para TranslatorSettings.xaml
    /// </summary>
    public partial class TranslatorSettings : UserControl, Settings.ISaveable
    {
        /// <summary>
        /// A culture built from the invariant LCID is writable, unlike
        /// CultureInfo.InvariantCulture, so the constructor can set its decimal separator; every
        /// number parsed from or written to the file goes through it, so the format does not follow
        /// the user's locale.
        /// </summary>
        CultureInfo cultureInfo = new CultureInfo(CultureInfo.InvariantCulture.LCID);

        /// <summary>
        /// Added before casting FocalDistance and EyeSeparation to int in Save; a stored 25 becomes
        /// 25.5, which truncates back to 25.
        /// </summary>
        private const float roundUpper = 0.5f;

        /// <summary>
        /// XML file path read once in the constructor; LoadSettings and Save both use it, and Save
        /// writes it back unchanged.
        /// </summary>
        private readonly string translatorConfigOutput;


        /// <summary>
        /// Holds 0 or 1: the constructor maps CompositionMode true to 1, and Save stores any
        /// non-zero value as true.
        /// </summary>
        public int Composition
        {
            get { return (int) GetValue(CompositionProperty); }
            set { SetValue(CompositionProperty, value); }
        }

        public static readonly DependencyProperty CompositionProperty =
            DependencyProperty.Register("Composition", typeof(int), typeof(TranslatorSettings),
                new PropertyMetadata());

        public float MenuOffsetX
        {
            get => (float) GetValue(MenuOffsetXProperty);
            set => SetValue(MenuOffsetXProperty, value);
        }

        public static readonly DependencyProperty MenuOffsetXProperty =
            DependencyProperty.Register("MenuOffsetX", typeof(float), typeof(TranslatorSettings),
                new PropertyMetadata(0.0f));

        public float MenuOffsetY
        {
            get => (float) GetValue(MenuOffsetYProperty);
            set => SetValue(MenuOffsetYProperty, value);
        }

        public static readonly DependencyProperty MenuOffsetYProperty =
            DependencyProperty.Register("MenuOffsetY", typeof(float), typeof(TranslatorSettings),
                new PropertyMetadata(0.0f));

        public float MenuOffsetZ
        {
            get => (float) GetValue(MenuOffsetZProperty);
            set => SetValue(MenuOffsetZProperty, value);
        }

        public static readonly DependencyProperty MenuOffsetZProperty =
            DependencyProperty.Register("MenuOffsetZ", typeof(float), typeof(TranslatorSettings),
                new PropertyMetadata(0.0f));


        public float MenuScale
        {
            get => (float) GetValue(MenuScaleProperty);
            set => SetValue(MenuScaleProperty, value);
        }

        public static readonly DependencyProperty MenuScaleProperty =
            DependencyProperty.Register("MenuScale", typeof(float), typeof(TranslatorSettings),
                new PropertyMetadata(1.0f));

        /// <summary>
        /// Kept in the Eye element's Separation attribute; the default 63 is the same value
        /// SetEyeSep_Average sets.
        /// </summary>
        public int EyeSeparation
        {
            get => (int) GetValue(EyeSeparationProperty);
            set => SetValue(EyeSeparationProperty, value);
        }

        public static readonly DependencyProperty EyeSeparationProperty =
            DependencyProperty.Register("EyeSeparation", typeof(int), typeof(TranslatorSettings),
                new PropertyMetadata(63));

        public int FocalDistance
        {
            get => (int) GetValue(FocalDistanceProperty);
            set => SetValue(FocalDistanceProperty, value);
        }

        public static readonly DependencyProperty FocalDistanceProperty =
            DependencyProperty.Register("FocalDistance", typeof(int), typeof(TranslatorSettings),
                new PropertyMetadata(25));

        /// <summary>
        /// Used as a flag: only the value 1 becomes true for instances; stored in the FrameLock
        /// element's FrameLock attribute.
        /// </summary>
        public int FrameLock
        {
            get => (int) GetValue(FrameLockProperty);
            set => SetValue(FrameLockProperty, value);
        }

        public static readonly DependencyProperty FrameLockProperty =
            DependencyProperty.Register("FrameLock", typeof(int), typeof(TranslatorSettings),
                new PropertyMetadata(0));

        public TranslatorSettings()
        {
            Utils.Log($"Initializing {GetType().Name}...", false);
            InitializeComponent();
            Utils.Log($"{GetType().Name} initialized!", false);

            Utils.Log("Settings decimal separator...", false);
            // Set before LoadSettings so the parsers already use a period as decimal separator.
            cultureInfo.NumberFormat.NumberDecimalSeparator = ".";

            Utils.Log("Reading config output from registry...", false);
            translatorConfigOutput = CustomLauncherSettings.Singleton.TranslatorConfigOutput;

            Utils.Log("Setting composition mode...", false);
            Composition = CustomLauncherSettings.Singleton.CompositionMode ? 1 : 0;

            // Load data from the device into the class
            try
            {
                // An exception here, such as malformed XML from XmlDocument.Load, is only logged,
                // so properties not yet loaded keep their defaults.
                LoadSettings();
            }
            catch (Exception e)
            {
                Utils.Log("Something went wrong while trying to load translator settings: " + e.Message, false);
            }

            // Keep in mind that data context must be set after the data class is read or the bindings won't work!!!!
            DataContext = this;
        }

        /// <summary>
        /// Returns the converted attribute value, or defaultValue when the node is null, the
        /// attribute is missing, or the converter throws; callers pass the property's current
        /// value, so an Eye element without FocalDistance leaves FocalDistance at 25.
        /// </summary>
        private T GetAttribute<T>(XmlNode node, string attributeName, T defaultValue, Func<string, T> converter)
        {
            if (node != null && node.Attributes[attributeName]?.Value != null)
            {
                try
                {
                    return converter.Invoke(node.Attributes[attributeName].Value);
                }
                catch (Exception)
                {
                }
            }

            return defaultValue;
        }

        private void LoadSettings()
        {
            // If is a setting that is measured with decimals, use this
            Func<string, float> FloatConverter = s => float.Parse(s, cultureInfo);
            // int.Parse rejects decimals, so an attribute such as "25.5" throws inside
            // GetAttribute and the property keeps its value.
            Func<string, int> IntConverter = s => int.Parse(s, cultureInfo);

            if (translatorConfigOutput == null || !File.Exists(translatorConfigOutput)) return;

            var settingsDoc = new XmlDocument();
            settingsDoc.Load(translatorConfigOutput);
            if (settingsDoc == null) return;
            if (settingsDoc.FirstChild == null) return;

            // The root element, past any XML declaration or leading comment.
            XmlNode rootNode = settingsDoc.DocumentElement;

            // Read eye settings
            XmlNode eyeNode = rootNode.SelectSingleNode("Eye");

            FocalDistance = GetAttribute(eyeNode, "FocalDistance",
                FocalDistance, IntConverter);

            EyeSeparation = GetAttribute(eyeNode, "Separation",
                EyeSeparation, IntConverter);

            // Read menu settings
            XmlNode menuNode = rootNode.SelectSingleNode("Menu");

            MenuOffsetX = GetAttribute(menuNode, "OffsetX",
                MenuOffsetX, FloatConverter);

            MenuOffsetY = GetAttribute(menuNode, "OffsetY",
                MenuOffsetY, FloatConverter);

            MenuOffsetZ = GetAttribute(menuNode, "OffsetZ",
                MenuOffsetZ, FloatConverter);

            MenuScale = GetAttribute(menuNode, "Scale",
                MenuScale, FloatConverter);

            // Read FrameLock settings
            XmlNode frameLockNode = rootNode.SelectSingleNode("FrameLock");

            // The attribute shares its element's name, e.g. a FrameLock element whose FrameLock
            // attribute is 1.
            FrameLock = GetAttribute(frameLockNode, "FrameLock",
                FrameLock, IntConverter);
        }

        /// <summary>
        /// Selects all text of the TextBox raising the event; wiring it to another control type
        /// makes the cast throw InvalidCastException.
        /// </summary>
        private void SelectAll(object sender, RoutedEventArgs e)
        {
            ( (TextBox) sender ).SelectAll();
        }

        /// <summary>
        /// Overwrites the attribute when present, otherwise creates it through the node's
        /// OwnerDocument and appends it; other attributes on the node are left alone, so Save keeps
        /// values it does not manage.
        /// </summary>
        private static void SetXmlAttribute(string attributeName, string value, XmlNode node)
        {
            if (node.Attributes[attributeName] == null)
            {
                XmlAttribute attribute = node.OwnerDocument.CreateAttribute(attributeName);
                attribute.Value = value;
                node.Attributes.Append(attribute);
            }
            else
            {
                node.Attributes[attributeName].Value = value;
            }
        }

        private void Save(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Returns true once the file is written; exceptions from writing are not caught and reach
        /// the caller.
        /// </summary>
        public bool Save()
        {
            // If any instance uses one of the STEREO_ output modes, Composition is reset to 0
            // before CompositionMode is stored, so a forced 0 is persisted as false.
            if (Composition != 0)
            {
                var stereoOutput = false;
                foreach (var settings in CustomLauncherSettings.Singleton.InstanceSettings)
                {
                    // OutputMode is cast to Output_Type; only these seven members count, so CAVE_
                    // modes, SMR and the others leave stereoOutput false.
                    switch ((Output_Type) settings.OutputMode)
                    {
                        case Output_Type.STEREO_SBS_HALF:
                        case Output_Type.STEREO_SBS_FULL:
                        case Output_Type.STEREO_TD_HALF:
                        case Output_Type.STEREO_TD_FULL:
                        case Output_Type.STEREO_QB:
                        case Output_Type.STEREO_ANAGLYPH:
                        case Output_Type.STEREO_SMR:
                            stereoOutput = true;
                            break;
                    }
                }

                if (stereoOutput)
                {
                    Composition = 0;
                }
            }

            CustomLauncherSettings.Singleton.CompositionMode = Composition != 0;

            var resourceDoc = new XmlDocument();
            // When loading throws, for example on a missing file or malformed XML, a
            // VRPNTranslator root element is appended so the rest of Save has a root to write
            // into.
            try
            {
                resourceDoc.Load(translatorConfigOutput);
            }
            catch (Exception)
            {
                XmlElement newRootNode = resourceDoc.CreateElement("VRPNTranslator");
                resourceDoc.AppendChild(newRootNode);
            }

            XmlNode rootNode = resourceDoc.DocumentElement;


            // Save eye settings
            XmlNode eyeNode = rootNode.SelectSingleNode("Eye");
            // Each element is created and appended only when absent, so elements already in the
            // file keep their place and content.
            if (eyeNode == null)
            {
                eyeNode = resourceDoc.CreateElement("Eye");
                rootNode.AppendChild(eyeNode);
            }

            int focalDist = (int) ( FocalDistance + roundUpper );
            SetXmlAttribute("FocalDistance", focalDist.ToString(cultureInfo), eyeNode);

            int eyeSep = (int) ( EyeSeparation + roundUpper );
            SetXmlAttribute("Separation", eyeSep.ToString(cultureInfo), eyeNode);

            // Save menu settings
            XmlNode menuNode = rootNode.SelectSingleNode("Menu");
            if (menuNode == null)
            {
                menuNode = resourceDoc.CreateElement("Menu");
                rootNode.AppendChild(menuNode);
            }

            // Floats use the same culture as FloatConverter in LoadSettings, so a value such as
            // 0.5 is written as 0.5 and reads back unchanged in any locale.
            SetXmlAttribute("OffsetX", MenuOffsetX.ToString(cultureInfo), menuNode);
            SetXmlAttribute("OffsetY", MenuOffsetY.ToString(cultureInfo), menuNode);
            SetXmlAttribute("OffsetZ", MenuOffsetZ.ToString(cultureInfo), menuNode);
            SetXmlAttribute("Scale", MenuScale.ToString(cultureInfo), menuNode);


            // Save FrameLock settings
            XmlNode frameLockNode = rootNode.SelectSingleNode("FrameLock");

            if (frameLockNode == null)
            {
                frameLockNode = resourceDoc.CreateElement("FrameLock");
                rootNode.AppendChild(frameLockNode);
            }

            SetXmlAttribute("FrameLock", FrameLock.ToString(cultureInfo), frameLockNode);

            // Copies FrameLock to every instance again, so Save alone keeps instances in line with
            // the file.
            UpdateFrameLockToAllInstances();

            resourceDoc.Save(translatorConfigOutput);
            CustomLauncherSettings.Singleton.TranslatorConfigOutput = translatorConfigOutput;
            return true;
        }

        /// <summary>
        /// Eye-separation presets set 52, 63 or 78 and the focal-distance presets below set 10, 25
        /// or 50, each marking settings as changed.
        /// </summary>
        private void SetEyeSep_Min(object sender, RoutedEventArgs e)
        {
            EyeSeparation = 52;
            SettingsChanged();
        }

        private void SetEyeSep_Average(object sender, RoutedEventArgs e)
        {
            EyeSeparation = 63;
            SettingsChanged();
        }


        private void SetEyeSep_Max(object sender, RoutedEventArgs e)
        {
            EyeSeparation = 78;
            SettingsChanged();
        }

        private void SetFD_Min(object sender, RoutedEventArgs e)
        {
            FocalDistance = 10;
            SettingsChanged();
        }

        private void SetFD_Normal(object sender, RoutedEventArgs e)
        {
            FocalDistance = 25;
            SettingsChanged();
        }

        private void SetFD_Far(object sender, RoutedEventArgs e)
        {
            FocalDistance = 50;
            SettingsChanged();
        }

        /// <summary>
        /// Handler for binding data-transfer events; any bound edit marks the general settings as
        /// changed.
        /// </summary>
        private void SettingsChanged(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            SettingsChanged();
        }

        private void CompositionChanged(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            SettingsChanged();
            ClientSettingsChanged();
        }

        /// <summary>
        /// Pushes the new FrameLock to every instance at once, then raises both change flags.
        /// </summary>
        private void FrameLockChanged(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            UpdateFrameLockToAllInstances();
            SettingsChanged();
            ClientSettingsChanged();
        }

        /// <summary>
        /// Any FrameLock other than 1 becomes false. The collection is then assigned back, invoking
        /// the InstanceSettings setter after each element has changed.
        /// </summary>
        private void UpdateFrameLockToAllInstances()
        {
            var settings = CustomLauncherSettings.Singleton.InstanceSettings;
            foreach (var setting in settings)
            {
                setting.FrameLock = FrameLock == 1;
            }

            CustomLauncherSettings.Singleton.InstanceSettings = settings;
        }

        private void SettingsChanged()
        {
            SettingsDialog.SettingsChanged = true;
        }

        private void ClientSettingsChanged()
        {
            SettingsDialog.ClientSettingsChanged = true;
        }
    }
}
