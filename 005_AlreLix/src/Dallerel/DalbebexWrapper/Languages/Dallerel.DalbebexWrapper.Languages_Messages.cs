/*
 * Serves a fixed set of localized text entries as static read-only properties. Each property
 * fetches its string by key from one shared ResourceManager and passes one shared culture setting.
 * The manager is built on the first property read and reused afterward, and the Culture property
 * decides which culture every later lookup searches. No string is stored in this class, so each
 * read is a new lookup that reflects any culture change made since.
 */
namespace Dallerel.DalbebexWrapper.Languages {
    /// <summary>
    ///   Strongly-typed and parameterized string resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Messages {
        
        /// <summary>
        /// Null until the ResourceManager getter first runs, then holds the manager every property
        /// uses. It is not readonly because it is filled lazily, and the string properties reach it
        /// only through that getter, so no lookup ever sees it null.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Passed as the culture to every GetString call. It starts null, and a null culture makes
        /// ResourceManager use the calling thread's CurrentUICulture, so two threads with different
        /// UI cultures can read different text from the same property. Because the field is static,
        /// one assignment changes the language for all threads at once.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// Internal and empty: an instance holds no fields, and all text is reached through the
        /// static members.
        /// </summary>
        internal Messages() {
        }
        
        /// <summary>
        /// Every string property has this shape: the key handed to GetString is identical to the
        /// property name, letter case included. ResourceManager matches keys case-sensitively
        /// unless its IgnoreCase flag is set, and nothing here sets it. If a key is missing from
        /// the requested culture and from every fallback culture, GetString returns null, and the
        /// property passes that null to the caller instead of throwing.
        /// </summary>
        internal static string addData {
            get {
                // Goes through the ResourceManager property rather than the field, so whichever
                // string property is read first is the one that creates the manager.
                return ResourceManager.GetString("addData", resourceCulture);
            }
        }
        
        internal static string addScales {
            get {
                return ResourceManager.GetString("addScales", resourceCulture);
            }
        }
        
        internal static string article_order {
            get {
                return ResourceManager.GetString("article_order", resourceCulture);
            }
        }
        
        internal static string article_plu {
            get {
                return ResourceManager.GetString("article_plu", resourceCulture);
            }
        }
        
        /// <summary>
        /// cancel, cancelled, cancelling and cancellingErr are four separate entries, each resolved
        /// on its own. A translation missing for one of them falls back to neutral text, while the
        /// others may still come from the chosen culture.
        /// </summary>
        internal static string cancel {
            get {
                return ResourceManager.GetString("cancel", resourceCulture);
            }
        }
        
        internal static string cancelled {
            get {
                return ResourceManager.GetString("cancelled", resourceCulture);
            }
        }
        
        internal static string cancelling {
            get {
                return ResourceManager.GetString("cancelling", resourceCulture);
            }
        }
        
        internal static string cancellingErr {
            get {
                return ResourceManager.GetString("cancellingErr", resourceCulture);
            }
        }
        
        internal static string closeServerErr {
            get {
                return ResourceManager.GetString("closeServerErr", resourceCulture);
            }
        }
        
        internal static string closeSockErr {
            get {
                return ResourceManager.GetString("closeSockErr", resourceCulture);
            }
        }
        
        internal static string closeTime {
            get {
                return ResourceManager.GetString("closeTime", resourceCulture);
            }
        }
        
        internal static string code {
            get {
                return ResourceManager.GetString("code", resourceCulture);
            }
        }
        
        internal static string concatenateFile {
            get {
                return ResourceManager.GetString("concatenateFile", resourceCulture);
            }
        }
        
        internal static string conError {
            get {
                return ResourceManager.GetString("conError", resourceCulture);
            }
        }
        
        internal static string createImageFile {
            get {
                return ResourceManager.GetString("createImageFile", resourceCulture);
            }
        }
        
        /// <summary>
        /// EditorBrowsable Advanced only hides this member from some editor completion lists. It
        /// does not restrict access, and any code in the assembly can still read or set it.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                // Returns the last value assigned, which is null until someone sets it; null means
                // the thread's UI culture is in effect.
                return resourceCulture;
            }
            set {
                // Assigning a culture affects every later read of every property in the process,
                // because the field is static. Strings that callers already hold are not
                // refreshed. For example, after setting fr-FR, a read of yes searches the fr-FR
                // resources, then fr, then the neutral resources, and returns the first match.
                // Assigning null again restores the per-thread behaviour based on
                // CurrentUICulture.
                resourceCulture = value;
            }
        }
        
        internal static string deleteItems {
            get {
                return ResourceManager.GetString("deleteItems", resourceCulture);
            }
        }
        
        internal static string deleteScales {
            get {
                return ResourceManager.GetString("deleteScales", resourceCulture);
            }
        }
        
        internal static string directKey {
            get {
                return ResourceManager.GetString("directKey", resourceCulture);
            }
        }
        
        internal static string displaySize {
            get {
                return ResourceManager.GetString("displaySize", resourceCulture);
            }
        }
        
        internal static string editData {
            get {
                return ResourceManager.GetString("editData", resourceCulture);
            }
        }
        
        internal static string export {
            get {
                return ResourceManager.GetString("export", resourceCulture);
            }
        }
        
        internal static string exporting {
            get {
                return ResourceManager.GetString("exporting", resourceCulture);
            }
        }
        
        internal static string finished {
            get {
                return ResourceManager.GetString("finished", resourceCulture);
            }
        }
        
        internal static string FINSendErr {
            get {
                return ResourceManager.GetString("FINSendErr", resourceCulture);
            }
        }
        
        internal static string generateItems {
            get {
                return ResourceManager.GetString("generateItems", resourceCulture);
            }
        }
        
        /// <summary>
        /// generateItems, generateItemsAutomatically and generateItemslabel are distinct keys. The
        /// lowercase l in generateItemslabel is part of the key, so the resource entry must be
        /// spelled the same way for the lookup to succeed.
        /// </summary>
        internal static string generateItemsAutomatically {
            get {
                return ResourceManager.GetString("generateItemsAutomatically", resourceCulture);
            }
        }
        
        internal static string generateItemslabel {
            get {
                return ResourceManager.GetString("generateItemslabel", resourceCulture);
            }
        }
        
        internal static string generateScales {
            get {
                return ResourceManager.GetString("generateScales", resourceCulture);
            }
        }
        
        internal static string generateScalesAutomatically {
            get {
                return ResourceManager.GetString("generateScalesAutomatically", resourceCulture);
            }
        }
        
        internal static string generateScalesButton {
            get {
                return ResourceManager.GetString("generateScalesButton", resourceCulture);
            }
        }
        
        internal static string generating {
            get {
                return ResourceManager.GetString("generating", resourceCulture);
            }
        }
        
        internal static string group {
            get {
                return ResourceManager.GetString("group", resourceCulture);
            }
        }
        
        internal static string image {
            get {
                return ResourceManager.GetString("image", resourceCulture);
            }
        }
        
        internal static string imageFile {
            get {
                return ResourceManager.GetString("imageFile", resourceCulture);
            }
        }
        
        internal static string imageFolder {
            get {
                return ResourceManager.GetString("imageFolder", resourceCulture);
            }
        }
        
        internal static string imageID {
            get {
                return ResourceManager.GetString("imageID", resourceCulture);
            }
        }
        
        internal static string import {
            get {
                return ResourceManager.GetString("import", resourceCulture);
            }
        }
        
        internal static string importDataRegisters {
            get {
                return ResourceManager.GetString("importDataRegisters", resourceCulture);
            }
        }
        
        internal static string importImages {
            get {
                return ResourceManager.GetString("importImages", resourceCulture);
            }
        }

        internal static string importing {
            get {
                return ResourceManager.GetString("importing", resourceCulture);
            }
        }
        
        internal static string importItemsFile {
            get {
                return ResourceManager.GetString("importItemsFile", resourceCulture);
            }
        }
        
        internal static string importItemsParameters {
            get {
                return ResourceManager.GetString("importItemsParameters", resourceCulture);
            }
        }
        
        internal static string inac_socket {
            get {
                return ResourceManager.GetString("inac_socket", resourceCulture);
            }
        }
        
        internal static string inches {
            get {
                return ResourceManager.GetString("inches", resourceCulture);
            }
        }
        
        /// <summary>
        /// IPAddress and PcIPAddress read two different entries. Neither value is parsed or checked
        /// here, so whatever text the resource holds is returned as is.
        /// </summary>
        internal static string IPAddress {
            get {
                return ResourceManager.GetString("IPAddress", resourceCulture);
            }
        }
        
        internal static string item {
            get {
                return ResourceManager.GetString("item", resourceCulture);
            }
        }
        
        internal static string items {
            get {
                return ResourceManager.GetString("items", resourceCulture);
            }
        }
        
        internal static string lenError {
            get {
                return ResourceManager.GetString("lenError", resourceCulture);
            }
        }
        
        internal static string logsError {
            get {
                return ResourceManager.GetString("logsError", resourceCulture);
            }
        }
        
        internal static string logsFile {
            get {
                return ResourceManager.GetString("logsFile", resourceCulture);
            }
        }
        
        internal static string manual {
            get {
                return ResourceManager.GetString("manual", resourceCulture);
            }
        }
        
        internal static string masterAdd {
            get {
                return ResourceManager.GetString("masterAdd", resourceCulture);
            }
        }
        
        internal static string model {
            get {
                return ResourceManager.GetString("model", resourceCulture);
            }
        }
        
        internal static string name {
            get {
                return ResourceManager.GetString("name", resourceCulture);
            }
        }
        
        internal static string netError {
            get {
                return ResourceManager.GetString("netError", resourceCulture);
            }
        }
        
        internal static string no {
            get {
                return ResourceManager.GetString("no", resourceCulture);
            }
        }
        
        internal static string noScaleSet {
            get {
                return ResourceManager.GetString("noScaleSet", resourceCulture);
            }
        }
        
        internal static string nothing2read {
            get {
                return ResourceManager.GetString("nothing2read", resourceCulture);
            }
        }

        internal static string numRegister {
            get {
                return ResourceManager.GetString("numRegister", resourceCulture);
            }
        }
        
        internal static string opServerError {
            get {
                return ResourceManager.GetString("opServerError", resourceCulture);
            }
        }
        
        internal static string path {
            get {
                return ResourceManager.GetString("path", resourceCulture);
            }
        }
        
        internal static string PcIPAddress {
            get {
                return ResourceManager.GetString("PcIPAddress", resourceCulture);
            }
        }
        
        internal static string pcIPFormatError {
            get {
                return ResourceManager.GetString("pcIPFormatError", resourceCulture);
            }
        }
        
        internal static string pendRegErr {
            get {
                return ResourceManager.GetString("pendRegErr", resourceCulture);
            }
        }
        
        internal static string price {
            get {
                return ResourceManager.GetString("price", resourceCulture);
            }
        }
        
        internal static string publicity {
            get {
                return ResourceManager.GetString("publicity", resourceCulture);
            }
        }
        
        internal static string readingRegister {
            get {
                return ResourceManager.GetString("readingRegister", resourceCulture);
            }
        }
        
        internal static string readRegError {
            get {
                return ResourceManager.GetString("readRegError", resourceCulture);
            }
        }
        
        internal static string receivedRegisters {
            get {
                return ResourceManager.GetString("receivedRegisters", resourceCulture);
            }
        }
        
        internal static string receptionPortRX {
            get {
                return ResourceManager.GetString("receptionPortRX", resourceCulture);
            }
        }
        
        internal static string register {
            get {
                return ResourceManager.GetString("register", resourceCulture);
            }
        }
        
        internal static string registers {
            get {
                return ResourceManager.GetString("registers", resourceCulture);
            }
        }
        
        internal static string registersFilePath {
            get {
                return ResourceManager.GetString("registersFilePath", resourceCulture);
            }
        }
        
        internal static string replaceFile {
            get {
                return ResourceManager.GetString("replaceFile", resourceCulture);
            }
        }
        
        internal static string resourceErr {
            get {
                return ResourceManager.GetString("resourceErr", resourceCulture);
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Creates the manager on first use. There is no lock, so two threads arriving
                // while the field is null can each build a manager, and the later assignment
                // replaces the earlier one. Both are built with the same base name and assembly,
                // so either returns the same strings.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name is a fixed string and is not derived from this class's
                    // namespace. The embedded neutral resources and any satellite assemblies must
                    // therefore carry exactly this name. A lookup that has to fall back to neutral
                    // resources that cannot be found throws MissingManifestResourceException
                    // rather than returning null. typeof(Messages).Assembly fixes which assembly,
                    // and which satellite assemblies, are searched.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ScaleComm.DalbebexWrapper.Languages.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                // Returns the same manager on every later call. ResourceManager keeps loaded
                // resource sets per culture, so repeated property reads do not reload resources,
                // even though this class stores no strings of its own.
                return resourceMan;
            }
        }
        
        internal static string result {
            get {
                return ResourceManager.GetString("result", resourceCulture);
            }
        }
        
        internal static string scaleEndCom {
            get {
                return ResourceManager.GetString("scaleEndCom", resourceCulture);
            }
        }
        
        internal static string scaleIPFormatError {
            get {
                return ResourceManager.GetString("scaleIPFormatError", resourceCulture);
            }
        }
        
        internal static string scales {
            get {
                return ResourceManager.GetString("scales", resourceCulture);
            }
        }
        
        /// <summary>
        /// scales and Scales1 are separate entries, and because lookups are case-sensitive, neither
        /// can be reached with the other's key. Renaming a property does not change which entry it
        /// reads; only the string argument to GetString does.
        /// </summary>
        internal static string Scales1 {
            get {
                return ResourceManager.GetString("Scales1", resourceCulture);
            }
        }
        
        internal static string seconds {
            get {
                return ResourceManager.GetString("seconds", resourceCulture);
            }
        }
        
        internal static string sendImage {
            get {
                return ResourceManager.GetString("sendImage", resourceCulture);
            }
        }
        
        internal static string sendPortTx {
            get {
                return ResourceManager.GetString("sendPortTx", resourceCulture);
            }
        }
        
        internal static string showWindow {
            get {
                return ResourceManager.GetString("showWindow", resourceCulture);
            }
        }
        
        internal static string socketNoCon {
            get {
                return ResourceManager.GetString("socketNoCon", resourceCulture);
            }
        }
        
        internal static string startContinuous {
            get {
                return ResourceManager.GetString("startContinuous", resourceCulture);
            }
        }
        
        internal static string startEnd {
            get {
                return ResourceManager.GetString("startEnd", resourceCulture);
            }
        }
        
        internal static string stopped {
            get {
                return ResourceManager.GetString("stopped", resourceCulture);
            }
        }
        
        internal static string timeoutCon {
            get {
                return ResourceManager.GetString("timeoutCon", resourceCulture);
            }
        }
        
        internal static string type {
            get {
                return ResourceManager.GetString("type", resourceCulture);
            }
        }
        
        internal static string unit {
            get {
                return ResourceManager.GetString("unit", resourceCulture);
            }
        }
        
        internal static string unScaleCon {
            get {
                return ResourceManager.GetString("unScaleCon", resourceCulture);
            }
        }
        
        /// <summary>
        /// The key useFIles is passed with its two capital letters as written. A resource entry
        /// spelled useFiles would not match it, and the property would return null.
        /// </summary>
        internal static string useFIles {
            get {
                return ResourceManager.GetString("useFIles", resourceCulture);
            }
        }
        
        internal static string useGrid {
            get {
                return ResourceManager.GetString("useGrid", resourceCulture);
            }
        }
        
        internal static string useImages {
            get {
                return ResourceManager.GetString("useImages", resourceCulture);
            }
        }

        internal static string useRegister {
            get {
                return ResourceManager.GetString("useRegister", resourceCulture);
            }
        }
        
        internal static string waiting {
            get {
                return ResourceManager.GetString("waiting", resourceCulture);
            }
        }
        
        internal static string weight {
            get {
                return ResourceManager.GetString("weight", resourceCulture);
            }
        }
        
        /// <summary>
        /// The properties are listed alphabetically by key, with Culture and ResourceManager placed
        /// among them. The order has no effect on lookup, so a new entry can be added anywhere as
        /// another property of the same shape.
        /// </summary>
        internal static string yes {
            get {
                return ResourceManager.GetString("yes", resourceCulture);
            }
        }
    }
}
