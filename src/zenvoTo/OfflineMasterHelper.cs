/*
 * Runs stored procedures that return offline fares and per-account airline lists, turning an
 * OfflineMaster into SQL parameters. The fare queries go through a DatabaseOffline object, while
 * the airline-list and special-journey queries go through a Database object. Each of these objects
 * is created on the first call that needs it and reused after that. Every public method follows
 * the same steps: build a fresh parameter array, run the procedure into the shared datatable
 * field, log and null the result on any exception, then clear the array in finally. Because param
 * and datatable are instance fields, one instance should serve one call at a time.
 */
using System.Data;
using System.Data.SqlClient;

namespace zenvoTo
{
    public class OfflineMasterHelper
    {
        /// <summary>
        /// Used by the three fare methods; it stays null until one of them or GetDatabaseObject
        /// runs.
        /// </summary>
        DatabaseOffline dataBaseOffline;
        /// <summary>
        /// Used by the three airline-list and special-journey methods, and created by the first of
        /// them to run.
        /// </summary>
        Database dataBase;
        /// <summary>
        /// Holds the result between calls. When a query throws, the method returns null.
        /// </summary>
        DataTable datatable;
        /// <summary>
        /// Rebuilt with the exact parameter count for each procedure, and set back to null by Reset
        /// after every call.
        /// </summary>
        SqlParameter[] param;
        /// <summary>
        /// Returns the shared DatabaseOffline, creating it once while the field is still null; the
        /// fare methods repeat this check inline instead of calling it.
        /// </summary>
        private DatabaseOffline GetDatabaseObject()
        {
            if (object.Equals(dataBaseOffline, null))
            {
                dataBaseOffline = new DatabaseOffline();
            }

            return dataBaseOffline;
        }
        /// <summary>
        /// Receives only the stack trace of each caught exception, not its message or type.
        /// </summary>
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        public OfflineMasterHelper()
        {
        }
        /// <summary>
        /// Clears only param; datatable keeps the last result until the next call overwrites it.
        /// </summary>
        void Reset()
        {
            param = null;
        }
        public DataTable GetOfflineDBfare(OfflineMaster offlineMaster)
        {
            try
            {
                if (object.Equals(dataBaseOffline, null))
                {
                    dataBaseOffline = new DatabaseOffline();
                }
                param = new SqlParameter[10];

                param[0] = dataBaseOffline.MakeInParameter("@Depart", SqlDbType.Char, 3, offlineMaster.Depart);
                param[1] = dataBaseOffline.MakeInParameter("@Destination", SqlDbType.Char, 3, offlineMaster.Destination);
                param[2] = dataBaseOffline.MakeInParameter("@DepDate", SqlDbType.DateTime, 12, offlineMaster.DateFrom);
                param[3] = dataBaseOffline.MakeInParameter("@AirlineCode", SqlDbType.Char, 2, offlineMaster.AirlineCode);
                param[4] = dataBaseOffline.MakeInParameter("@CabinClass", SqlDbType.Char, 1, offlineMaster.CabinClassCode);
                param[5] = dataBaseOffline.MakeInParameter("@adtCount", SqlDbType.Int, 4, offlineMaster.AdtCount);
                param[6] = dataBaseOffline.MakeInParameter("@chdCount", SqlDbType.Int, 4, offlineMaster.ChdCount);
                param[7] = dataBaseOffline.MakeInParameter("@infCount", SqlDbType.Int, 4, offlineMaster.InfCount);
                param[8] = dataBaseOffline.MakeInParameter("@AccountNo", SqlDbType.VarChar, 50, offlineMaster.AccountNo);
                param[9] = dataBaseOffline.MakeInParameter("@jType", SqlDbType.Char, 1, offlineMaster.jType);
 
                // RunProcedure fills datatable through its out argument, and that field is the
                // value returned below.
                dataBaseOffline.RunProcedure("Offers_selectOfflineDBfare", param, out datatable);
            }
            catch (System.Exception ex)
            {
                this.exceptionHandler.WriteDBError(ex.StackTrace);
                datatable = null;
            }
            finally
            {
                // Runs on success and on failure alike, so param never carries one call's values
                // into the next.
                Reset();
            }
            return datatable;
        }

        public DataTable GetOfflineDbFareAirlineList(OfflineMaster offlineMaster)
        {
            try
            {
                if (object.Equals(dataBaseOffline, null))
                {
                    dataBaseOffline = new DatabaseOffline();
                }
                param = new SqlParameter[5];
                param[0] = dataBaseOffline.MakeInParameter("@Depart", SqlDbType.Char, 3, offlineMaster.Depart);
                param[1] = dataBaseOffline.MakeInParameter("@Destination", SqlDbType.Char, 3, offlineMaster.Destination);
                param[2] = dataBaseOffline.MakeInParameter("@DepDate", SqlDbType.DateTime, 12, offlineMaster.DateFrom);
                param[3] = dataBaseOffline.MakeInParameter("@CabinClass", SqlDbType.Char, 1, offlineMaster.CabinClassCode);
                param[4] = dataBaseOffline.MakeInParameter("@websiteid", SqlDbType.VarChar, 50, offlineMaster.AccountNo);

                dataBaseOffline.RunProcedure("GetOfflineDbFareAirlineList", param, out datatable);
            }
            catch (System.Exception ex)
            {
                this.exceptionHandler.WriteDBError(ex.StackTrace);
                datatable = null;
            }
            finally
            {
                Reset();
            }
            return datatable;
        }

        public DataTable GetOfflineDbFareAirlineDetail(OfflineMaster offlineMaster)
        {
            try
            {
                if (object.Equals(dataBaseOffline, null))
                {
                    dataBaseOffline = new DatabaseOffline();
                }
                param = new SqlParameter[6];
                param[0] = dataBaseOffline.MakeInParameter("@Depart", SqlDbType.NVarChar, 3, offlineMaster.Depart);
                param[1] = dataBaseOffline.MakeInParameter("@Destination", SqlDbType.NVarChar, 3, offlineMaster.Destination);
                param[2] = dataBaseOffline.MakeInParameter("@DepDate", SqlDbType.DateTime, 12, offlineMaster.DateFrom);
                param[3] = dataBaseOffline.MakeInParameter("@CabinClass", SqlDbType.Char, 1, offlineMaster.CabinClassCode);
                param[4] = dataBaseOffline.MakeInParameter("@websiteid", SqlDbType.NVarChar, 50, offlineMaster.AccountNo);
                param[5] = dataBaseOffline.MakeInParameter("@jType", SqlDbType.Char, 1, offlineMaster.jType);

                dataBaseOffline.RunProcedure("GetOfflineDbFareAirlineDetail", param, out datatable);
            }
            catch (System.Exception ex)
            {
                this.exceptionHandler.WriteDBError(ex.StackTrace);
                datatable = null;
            }
            finally
            {
                Reset();
            }
            return datatable;
        }


        public DataTable GetProhibitedCarriersAirlineCodeList(OfflineMaster offlineMaster)
        {
            try
            {
                if (object.Equals(dataBase, null))
                {
                    dataBase = new Database();
                }
                param = new SqlParameter[2];
                param[0] = dataBase.MakeInParameter("@type", SqlDbType.Char, 1, offlineMaster.Type);
                param[1] = dataBase.MakeInParameter("@websiteId", SqlDbType.VarChar, 50, offlineMaster.AccountNo);

                dataBase.RunProcedure("usp_blockedAirline", param, out datatable);
            }
            catch (System.Exception ex)
            {
                this.exceptionHandler.WriteDBError(ex.StackTrace);
                datatable = null;
            }
            finally
            {
                Reset();
            }
            return datatable;
        }
        /// <summary>
        /// Identical in shape to GetProhibitedCarriersAirlineCodeList; only the procedure name,
        /// PermittedAirline_InsertSelectDelete, differs.
        /// </summary>
        public DataTable GetPermittedAirlineCodeList(OfflineMaster offlineMaster)
        {
            try
            {
                if (object.Equals(dataBase, null))
                {
                    dataBase = new Database();
                }
                param = new SqlParameter[2];
                param[0] = dataBase.MakeInParameter("@type", SqlDbType.Char, 1, offlineMaster.Type);
                param[1] = dataBase.MakeInParameter("@websiteId", SqlDbType.VarChar, 50, offlineMaster.AccountNo);

                dataBase.RunProcedure("PermittedAirline_InsertSelectDelete", param, out datatable);
            }
            catch (System.Exception ex)
            {
                this.exceptionHandler.WriteDBError(ex.StackTrace);
                datatable = null;
            }
            finally
            {
                Reset();
            }
            return datatable;
        }
        public DataTable GetSepcialJourney(OfflineMaster offlineMaster)
        {
            try
            {
                if (object.Equals(dataBase, null))
                {
                    dataBase = new Database();
                }
                param = new SqlParameter[2];
                param[0] = dataBase.MakeInParameter("@type", SqlDbType.Char, 1, offlineMaster.Type);
                param[1] = dataBase.MakeInParameter("@websiteId", SqlDbType.VarChar, 50, offlineMaster.AccountNo);

                dataBase.RunProcedure("SpecialJourney_InsertSelectDelete", param, out datatable);
            }
            catch (System.Exception ex)
            {
                this.exceptionHandler.WriteDBError(ex.StackTrace);
                datatable = null;
            }
            finally
            {
                Reset();
            }
            return datatable;
        }
    }
}
