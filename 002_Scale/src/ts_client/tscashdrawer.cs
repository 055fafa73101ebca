/*
 * Holds a drawer state, 0 until Open sets it to 1 and returns SUCCESS.
 */
namespace ts_client
{
	public class cCashDrawer
	{
		private int drawerState = 0;

		public int DrawerState
		{
			get { return drawerState; }
		}

		~cCashDrawer()
		{
		}

		public int Open ()
		{
			int iReturn = ScaleConst.SUCCESS;
		    drawerState = 1;
			return iReturn;
		}
	}
}
