using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace VelnoTo.Droid.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class VentaCanastaPage : ContentPage
	{
		public ProductoCanastaModel productoCanastaModel;
		private readonly ListaProductosPage _listaProductoPage;
		bool canClick = true;
		string _ip = "";
		string _user = "";
		string _pass = "";
		string _moneda = "";
		public VentaCanastaPage()
		{
			InitializeComponent();
			_listaProductoPage = ListaProductosPage.GetInstance();
			if(Device.Idiom == TargetIdiom.Phone)
            {
				btn_Buscar.Image = "PBuscar.png";
				btnGuardar.Image = "PGuardarArticulo.png";
				btnEliminar.Image = "PEliminarArticulo.png";
				btnScan.Image = "PScanCodigo.png";
			}
			else
            {
				btn_Buscar.Image = "TBuscar.png";
				btnGuardar.Image = "TGuardarArticulo.png";
				btnEliminar.Image = "TEliminarArticulo.png";
				btnScan.Image = "TScanCodigo.png";
			}
			if (Application.Current.Properties.ContainsKey("DireccionIp"))
			{
				_ip = Convert.ToString(Application.Current.Properties["DireccionIp"]);
			}
			if (Application.Current.Properties.ContainsKey("UsuarioBD"))
			{
				_user = Convert.ToString(Application.Current.Properties["UsuarioBD"]);
			}
			if (Application.Current.Properties.ContainsKey("PasswordBD"))
			{
				_pass = Convert.ToString(Application.Current.Properties["PasswordBD"]);
			}
			if (Application.Current.Properties.ContainsKey("Moneda"))
			{
				_moneda = Convert.ToString(Application.Current.Properties["Moneda"]);
			}
		}

		protected override void OnAppearing()
		{
			// The page binds to whichever model the last search or caller assigned; it may be
			// null.
			base.OnAppearing(); BindingContext = productoCanastaModel;
		}

		private void clickBuscarProducto(object sender, EventArgs args)
		{
			BuscarProducto(CodigoProductoEntry.Text, CantidadEntry.Text);
		}

		private async void btnGuardar_Click(object sender, EventArgs a)
		{
			// canClick is shared by save, delete, scan and search so only one of these handlers
			// runs at a time on this page.
			if (canClick)
			{
				canClick = false;

				// The quantity in the entry must still be the one searched, so one edited after the
				// search (or not a number) asks for a new search instead of skipping its checks.
				if (productoCanastaModel != null
				&& productoCanastaModel.Cantidad != 0
				&& productoCanastaModel.Nombre != null
				&& int.TryParse(CantidadEntry.Text, out int cantidadDigitada) && cantidadDigitada == productoCanastaModel.Cantidad)
				{
					if (productoCanastaModel.Codigo != null)
					{
						// Names are cut to 14 characters before being stored in the cart.
						if (productoCanastaModel.Nombre.Length > 14) { productoCanastaModel.Nombre = productoCanastaModel.Nombre.Substring(0, 14); }
						productoCanastaModel.VrUnit = decimal.Round(productoCanastaModel.PrecioVenta, 2);
						// Unit price is rounded to 2 decimals before multiplying by the typed
						// quantity, then the line total is rounded again; decimal.Round rounds to
						// even, so 2.345 becomes 2.34 and 3 units give 7.02.
						productoCanastaModel.PrecioVenta = decimal.Round(decimal.Round(productoCanastaModel.PrecioVenta, 2) * Convert.ToInt32(CantidadEntry.Text), 2);
						// Quantity is read from the entry again; the check above keeps it the searched
						// quantity.
						productoCanastaModel.Cantidad = Convert.ToInt32(CantidadEntry.Text);
						// AgregarProducto returns true when the product was already in the cart
						// and was modified, false when it was newly added.
						bool existeProducto = this._listaProductoPage.AgregarProducto(productoCanastaModel);
						if (existeProducto)
						{
							await DisplayAlert("Información", "El producto existe en la carrito y fue modificado", "OK");
							this.Navigation.PopModalAsync();
							this.Navigation.PushModalAsync(_listaProductoPage);
						}
						else
						{
							await DisplayAlert("Información", "Producto se agregó al carrito", "OK");
							this.Navigation.PopModalAsync();
							this.Navigation.PushModalAsync(_listaProductoPage);
						}
					}
				}
				else
				{
					btnGuardar.IsEnabled = true;
					await DisplayAlert("Informacion", "Debe buscar un producto", "OK");
				}
				canClick = true;
			}
		}

		private async void btnEliminar_Click(object sender, EventArgs a)
		{
			if (canClick)
			{
				canClick = false;
				var answer = await DisplayAlert("Advertencia", "Esta seguro de eliminar el producto?", "OK", "NO");
				if (answer)
				{
					this._listaProductoPage.EliminarProducto(productoCanastaModel);
					this.Navigation.PopModalAsync();
					this.Navigation.PushModalAsync(_listaProductoPage, false);
				}
				else
				{
					this.Navigation.PopModalAsync();
					this.Navigation.PushModalAsync(_listaProductoPage, false);
				}
				canClick = true;
			}

		}

		private async void Scan_Clicked(object sender, EventArgs e)
		{
			if (canClick) 
			{
				canClick = false;
				var scan = new ZXingScannerPage();
				await Navigation.PushModalAsync(scan, false);
				// The scanner page now covers this page's buttons, so canClick is reset once it is
				// open: a scanner closed without a result leaves the buttons working, and the search
				// below finds canClick true.
				canClick = true;
				bool leido = false;
				scan.OnScanResult += result =>
				{
					// Scan results arrive off the UI thread; navigation and entry updates must run
					// on the main thread.
					Device.BeginInvokeOnMainThread(async () => {
						// The reader may report again before the scanner closes; only the first
						// result closes it and searches.
						if (leido)
						{
							return;
						}
						leido = true;
						await Navigation.PopModalAsync();
						this.CodigoProductoEntry.Text = result.Text;
						BuscarProducto(this.CodigoProductoEntry.Text, this.CantidadEntry.Text);
					});
				};
			}
		}

		private async void BuscarProducto(String codigo, string cantidad)
		{
			if (canClick) 
			{
				canClick = false;
				// The check reads the entries directly, not the codigo and cantidad arguments; a
				// quantity that is not a whole number above 0 (such as "1.5", "00" or "-1") is rejected.
				if (string.IsNullOrEmpty(this.CodigoProductoEntry.Text) || string.IsNullOrEmpty(this.CantidadEntry.Text) || !int.TryParse(this.CantidadEntry.Text, out int cantidadDigitada) || cantidadDigitada <= 0)
				{
					await DisplayAlert("Informacion", "Ingrese codigo producto y cantidad / cantidad no puede ser 0", "OK");
				}
				else
				{
					int numeroIsla = 0;
					if (Application.Current.Properties.ContainsKey("NumeroIsla"))
					{
						// Island number defaults to 0 when not stored in the application
						// properties.
						numeroIsla = Convert.ToInt32(Application.Current.Properties["NumeroIsla"]);

					}
					ProductoCanasta productoService = new ProductoCanasta(_ip, _user, _pass);
					productoCanastaModel = productoService.BuscarProductoCanasta(this.CodigoProductoEntry.Text, Convert.ToInt32(this.CantidadEntry.Text), numeroIsla);
					// A null Codigo in the returned model means no product was found for this
					// island, code and quantity.
					if (productoCanastaModel.Codigo != null)
					{
						Nombre.Text = productoCanastaModel.Nombre;
						PrecioVenta.Text = _moneda + " " + productoCanastaModel.PrecioVenta.ToString();
						// Tax is shown with at least two integer digits, e.g. 5 becomes "05.00 %".
						Impuesto.Text = productoCanastaModel.Impuesto.ToString("00.00") + " %";
						btnGuardar.IsEnabled = true;
					}
					else
					{
						await DisplayAlert("Informacion", "Verificar: - La isla no tiene un almacen asociado - Codigo de producto no existe en la Isla " +
							" - La cantidad enviada es superior al stock del almacen de la isla", "OK");
						this.Navigation.PopModalAsync();
						this.Navigation.PushModalAsync(_listaProductoPage);
					}
				}
				canClick = true;
			}
		}
	}
}
