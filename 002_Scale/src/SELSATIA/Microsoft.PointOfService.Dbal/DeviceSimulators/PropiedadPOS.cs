/*
 * Holds one property record of three strings, a name, a value and a device type, each read and
 * written through a matching property.
 */
namespace Microsoft.PointOfService.DeviceSimulators
{
    /// <summary>
    /// Descripción breve de PropiedadPOS.
    /// </summary>
    public class PropiedadPOS
    {
        private string nombre;
        private string valor;
        private string tipoDispositivo;

        /// <summary>
        /// Stores the arguments exactly as passed, with no checks.
        /// </summary>
        public PropiedadPOS(string nombre, string valor, string tipoDispositivo)
        {
            this.nombre = nombre;
            this.valor = valor;
            this.tipoDispositivo = tipoDispositivo;
        }

        /// <summary>
        /// Starts all three fields as empty strings, so the getters return non-null text until a
        /// setter assigns otherwise.
        /// </summary>
        public PropiedadPOS() {
            nombre = "";
            valor = "";
            tipoDispositivo = "";
        }


        ///<summary>Nombre</summary>
        public string Nombre {
            get {
                return nombre;
            }
           set {
				nombre = value;
			}
        }

        ///	<summary>Valor</summary>
		public string Valor {
			get {
				return valor;
			}
			set {
				valor = value;
			}
		}
		
		///	<summary>TipoDispositivo</summary>
		public string TipoDispositivo {
			get {
				return tipoDispositivo;
			}
			set {
				tipoDispositivo = value;
			}
		}
    }
}
