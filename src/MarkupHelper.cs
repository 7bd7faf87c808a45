/*
 * Thin wrappers that turn a Markup object or plain strings into named SqlParameters and run a
 * stored procedure through the shared Database object. Each call returns that procedure's table or
 * data set to the caller. The Database instance is created lazily and kept for the helper's
 * lifetime. Because param, datatable and dataSet are instance fields, concurrent calls on one
 * MarkupHelper would overwrite each other's values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;

/// <summary>
/// Every method builds parameters, runs one stored procedure, logs any failure and returns a field.
/// param, datatable and dataSet live on the instance and are reused across calls. Each method
/// clears its result field before the call, so after a failure it returns null.
/// </summary>
public class MarkupHelper
{
    /// <summary>
    /// Null until the first public method runs GetDatabaseReservationObject, then reused by every
    /// later call.
    /// </summary>
    private Database dataBaseReservation;
    private DataTable datatable;
    private SqlParameter[] param;
    private DataSet dataSet;
    private int Id;


    /// <summary>
    /// WriteDBError receives only e.StackTrace, so the exception message and type are not passed to
    /// the log.
    /// </summary>
    private ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// The public methods call this for its side effect and then use dataBaseReservation directly,
    /// so it must run before any MakeInParameter call.
    /// </summary>
    private Database GetDatabaseReservationObject()
    {
        if (object.Equals(dataBaseReservation, null))
        {
            dataBaseReservation = new Database();
        }
        return dataBaseReservation;
    }
    public MarkupHelper()
    {
    }
    public DataSet MarkupDetails_InsertDeleteSelect(Markup markup)
    {
        try
        {
            GetDatabaseReservationObject();

            // The array size must stay at highest index plus one. Adding a parameter without
            // enlarging it throws IndexOutOfRangeException, which is caught and logged like a
            // database error.
            param = new SqlParameter[18];
            param[0] = dataBaseReservation.MakeInParameter("@airline", SqlDbType.Char, 2, markup.AirlineCode);
            param[1] = dataBaseReservation.MakeInParameter("@cabinClass", SqlDbType.Char, 1, markup.CabinClass);
            param[2] = dataBaseReservation.MakeInParameter("@bookingClass", SqlDbType.Char, 1, markup.BookingClass);
            param[3] = dataBaseReservation.MakeInParameter("@fareBasis", SqlDbType.NChar, 10, markup.FareBasis);
            param[4] = dataBaseReservation.MakeInParameter("@fromCountry", SqlDbType.NVarChar, 50, markup.FromCountry);
            param[5] = dataBaseReservation.MakeInParameter("@destinationCountry", SqlDbType.NVarChar, 50, markup.DestinationCountry);
            param[6] = dataBaseReservation.MakeInParameter("@fromCity", SqlDbType.Char, 3, markup.DepartCode);
            param[7] = dataBaseReservation.MakeInParameter("@toCity", SqlDbType.Char, 3, markup.ArrivalCode);
            param[8] = dataBaseReservation.MakeInParameter("@fare", SqlDbType.NChar, 10, markup.Fare);
            param[9] = dataBaseReservation.MakeInParameter("@paxType", SqlDbType.Char, 3, markup.PaxType);
            // MarkupAmount is a decimal, so an unset value is sent as 0 rather than NULL.
            param[10] = dataBaseReservation.MakeInParameter("@markup", SqlDbType.Decimal, 18, markup.MarkupAmount);
            // An unset DateTime property equals DateTime.MinValue (0001-01-01). SQL Server
            // datetime cannot store that date, so it is sent as DBNull instead. For example, a
            // Markup with only TravelDateTo set sends @travelDateFrom as NULL and @travelDateTo as
            // its value.
            if (markup.TravelDateFrom == DateTime.Parse("01/01/0001 00:00:00"))
            {
                param[11] = dataBaseReservation.MakeInParameter("@travelDateFrom", SqlDbType.DateTime, 12, DBNull.Value);
            }
            else param[11] = dataBaseReservation.MakeInParameter("@travelDateFrom", SqlDbType.DateTime, 12, markup.TravelDateFrom);
            if (markup.TravelDateTo == DateTime.Parse("01/01/0001 00:00:00"))
            {
                param[12] = dataBaseReservation.MakeInParameter("@travelDateTo", SqlDbType.DateTime, 12, DBNull.Value);
            }
            else param[12] = dataBaseReservation.MakeInParameter("@travelDateTo", SqlDbType.DateTime, 12, markup.TravelDateTo);

            param[13] = dataBaseReservation.MakeInParameter("@type", SqlDbType.Char, 1, markup.Type);
            // MarkupId defaults to 0 when not set, and 0 is sent as is, not as NULL.
            param[14] = dataBaseReservation.MakeInParameter("@id", SqlDbType.Int, 4, markup.MarkupId);
            param[15] = dataBaseReservation.MakeInParameter("@Sa_AccountNo", SqlDbType.NVarChar, 20, markup.Sa_AccountNo);

            // Same MinValue-to-NULL rule as the travel dates, so a one-way markup can leave
            // ReturnTravelDateFrom unset.
            if (markup.ReturnTravelDateFrom == DateTime.Parse("01/01/0001 00:00:00"))
            {
                param[16] = dataBaseReservation.MakeInParameter("@ReturnTravelDateFrom", SqlDbType.DateTime, 12, DBNull.Value);
            }
            else param[16] = dataBaseReservation.MakeInParameter("@ReturnTravelDateFrom", SqlDbType.DateTime, 12, markup.ReturnTravelDateFrom);

            param[17] = dataBaseReservation.MakeInParameter("@jType", SqlDbType.Char, 1, markup.jType);
            dataSet = null;
            dataBaseReservation.RunProcedure("MarkupDetails_SelectInsertDelete_temp", param, out dataSet);
        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            // Runs on both success and failure, so the parameter array never outlives a call.
            Reset();
        }
        return dataSet;
    }

    /// <summary>
    /// Only param is cleared. datatable and dataSet keep referencing the last result, which is the
    /// same object the caller received.
    /// </summary>
    private void Reset()
    {
        param = null;
    }

    /// <summary>
    /// Only markup.Type reaches the procedure; every other property of the argument is ignored.
    /// </summary>
    public DataTable MarkupManage_SelectUpdate(Markup markup)
    {
        try
        {
            GetDatabaseReservationObject();
            param = new SqlParameter[1];
            param[0] = dataBaseReservation.MakeInParameter("@type", SqlDbType.Char, 1, markup.Type);

            datatable = null;
            dataBaseReservation.RunProcedure("MarkupManage_SelectUpdate", param, out datatable);
        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            Reset();
        }
        return datatable;
    }

    public DataTable getPermittedCountry(string CountryCode, string websiteId)
    {
        try
        {
            GetDatabaseReservationObject();
            param = new SqlParameter[3];
            param[0] = dataBaseReservation.MakeInParameter("@type", SqlDbType.Char, 1, "S");
            param[1] = dataBaseReservation.MakeInParameter("@CityCode", SqlDbType.NVarChar, 100, CountryCode);
            param[2] = dataBaseReservation.MakeInParameter("websiteId", SqlDbType.NVarChar, 50, websiteId);

            datatable = null;
            dataBaseReservation.RunProcedure("usp_PermittedCountry", param, out datatable);
        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            Reset();
        }
        return datatable;
    }

    /// <summary>
    /// Fixed type "G". Origin and destination go out as Char of size 3, matching three-letter
    /// location codes.
    /// </summary>
    public DataTable GetAirlineCodeShare(string websiteId, string origin, string destination)
    {
        try
        {
            GetDatabaseReservationObject();
            param = new SqlParameter[4];
            param[0] = dataBaseReservation.MakeInParameter("@type", SqlDbType.Char, 1, "G");
            param[1] = dataBaseReservation.MakeInParameter("@websiteId", SqlDbType.NVarChar, 50, websiteId);
            param[2] = dataBaseReservation.MakeInParameter("@origin", SqlDbType.Char, 3, origin);
            param[3] = dataBaseReservation.MakeInParameter("@destination", SqlDbType.Char, 3, destination);
            datatable = null;
            dataBaseReservation.RunProcedure("USP_InsertUpdateDeleteAirline_codeShare", param, out datatable);

        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            Reset();
        }
        return datatable;
    }

    /// <summary>
    /// Unlike the other methods, this returns an empty string rather than null when no row comes
    /// back or the call fails. For example, an unknown city yields "" and a logged error.
    /// </summary>
    public String GetCountryCode(string City)
    {
        String countryCode = "";
        try
        {
            GetDatabaseReservationObject();
            param = new SqlParameter[1];

            param[0] = dataBaseReservation.MakeInParameter("@CityCode", SqlDbType.NVarChar, 100, City);
            datatable = null;
            dataBaseReservation.RunProcedure("Usp_GetCountryCodyByCityCode", param, out datatable);
            // If the procedure returns no rows, Rows[0] throws. If RunProcedure failed, datatable
            // is null. Either way the error is caught and logged.
            countryCode = datatable.Rows[0]["CountryCode"].ToString();
        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            Reset();
        }
        return countryCode;
    }

    /// <summary>
    /// Sa_AccountNo and CabinClass are the only Markup fields this method reads.
    /// </summary>
    public DataTable GetSiteDetails(Markup siteMaster)
    {
        try
        {
            GetDatabaseReservationObject();
            param = new SqlParameter[2];
            param[0] = dataBaseReservation.MakeInParameter("@SaAccountNo", SqlDbType.NVarChar, 50, siteMaster.Sa_AccountNo);
            param[1] = dataBaseReservation.MakeInParameter("@cabinClass", SqlDbType.Char, 1, siteMaster.CabinClass);
            datatable = null;
            dataBaseReservation.RunProcedure("GetSiteDetailsBySaAccontNo", param, out datatable);
        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            Reset();
        }
        return datatable;
    }

    /// <summary>
    /// Fixed type "S" plus the website id are the only inputs.
    /// </summary>
    public DataTable GetInOutAirlineMaster(string websiteId)
    {
        try
        {
            GetDatabaseReservationObject();
            param = new SqlParameter[2];
            param[0] = dataBaseReservation.MakeInParameter("@type", SqlDbType.Char, 1, "S");
            param[1] = dataBaseReservation.MakeInParameter("@websiteId", SqlDbType.NVarChar, 50, websiteId);
            datatable = null;
            dataBaseReservation.RunProcedure("USP_Insert_Update_SelectInOutAirline", param, out datatable);
        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            Reset();
        }
        return datatable;
    }

    /// <summary>
    /// Fixed type "G". This method reads the lowercase origin and destination properties, not
    /// DepartCode and ArrivalCode, together with AccountNo and the two underscore-named country
    /// fields, all sent as NVarChar of size 30.
    /// </summary>
    public DataTable GetDurationTime(Markup siteMaster)
    {
        try
        {
            GetDatabaseReservationObject();
            param = new SqlParameter[6];
            param[0] = dataBaseReservation.MakeInParameter("@Type", SqlDbType.Char, 1, "G");
            param[1] = dataBaseReservation.MakeInParameter("@destination", SqlDbType.NVarChar, 30, siteMaster.destination);
            param[2] = dataBaseReservation.MakeInParameter("@origin", SqlDbType.NVarChar, 30, siteMaster.origin);
            param[3] = dataBaseReservation.MakeInParameter("@AccountNo", SqlDbType.NVarChar, 30, siteMaster.AccountNo);
            param[4] = dataBaseReservation.MakeInParameter("@Destination_Country", SqlDbType.NVarChar, 30, siteMaster.Destination_Country);
            param[5] = dataBaseReservation.MakeInParameter("@Origin_Country", SqlDbType.NVarChar, 30, siteMaster.Origin_Country);
            datatable = null;
            dataBaseReservation.RunProcedure("USP_InsertUpdateDeleteJourney_Time", param, out datatable);
        }
        catch (Exception e)
        {
            exceptionHandler.WriteDBError(e.StackTrace);
        }
        finally
        {
            Reset();
        }
        return datatable;
    }

}
