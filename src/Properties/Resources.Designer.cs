namespace Syvafen.PortalZP.Properties {
    /// <summary>
    ///   Trida pro vyhledavani prekladovych retezcu atp.
    /// </summary>
    // Tuto tridu generovala trida StronglyTypedResourceBuilder
    // pomoci generovani ze spravce prostredku jazyka Visual Basic verze 4.0.0.0.
    // Chcete-li pridat nebo odebrat clena, upravte soubor .ResX a znovu spustte
    // nastroj ResGen s prepinacem /str nebo obnovte projekt sady Visual Studio.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Vrati vytvorenou tridu ResourceManager pouzivanou touto tridou.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Syvafen.PortalZP.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Pomoci tridy ResourceManager, prepsat aktualni vlastnost CurrentUICulture
        ///   aktualniho vlakna pro vsechna vyhledavani prostredku.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
    }
}
