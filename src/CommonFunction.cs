/*
 * Provides helpers for a site that works with per-website folders under a configured base path:
 * copying saved search request XML files between user-hit folders, reading GDS credentials from a
 * site config file, loading XML text, making random uppercase strings and Base64 text, and running
 * two stored procedures. File paths built from caller ids are checked with IsInsideFolder before
 * any file is touched. The database methods share the param and datatable fields, so a result
 * stays in the field until the next call replaces it, and Reset clears the parameters after each
 * call.
 */
using System;
using System.Data;
using System.Configuration;   
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public class CommonFunction
{
    private string airCode;
    private string airportCode;
    private DataSet dsAirportName = new DataSet();
    private ExceptionHandler exceptionHandler = new ExceptionHandler();
    private int count = 0;
    private DataTable dtCommon = new DataTable();
    private string SelectString = "";
    private DataTable dtSiteDetails = new DataTable();
    /// <summary>
    /// Created on first use by GetDatabaseReservationObject and then reused by this instance.
    /// </summary>
    private Database dataBaseReservation;
    private DataTable datatable;
    private SqlParameter[] param;
    /// <summary>
    /// Copies at most two files whose names contain the search-request marker from the old hit
    /// folder into the new one, overwriting existing copies, and returns newUserHit unchanged; a
    /// missing old folder makes Directory.GetFiles throw.
    /// </summary>
    public static string CopyXmlToNewUserHit(string OldUserHit, string websiteId, string newUserHit)
    {
        string baseFolder = ConfigurationManager.AppSettings["path"].ToString() + "xmlfiles/";
        string path = baseFolder + websiteId + "/" + OldUserHit;
        string newpath = baseFolder + websiteId + "/" + newUserHit;
        // Both paths are checked, so an id holding ".." cannot reach outside the xmlfiles folder
        // for either reading or writing.
        if (!IsInsideFolder(baseFolder, path) || !IsInsideFolder(baseFolder, newpath))
        {
            throw new ArgumentException("Invalid website or user hit identifier.");
        }
        int countFile = 0;

        foreach (string file in Directory.GetFiles(path))
        {
            // Only matching files count toward the limit, so other files in the folder never use
            // up the two copies.
            if (countFile == 2) break;
            if (file.Contains("01_1P_LowFareSearchReq"))
            {
                countFile++;
                // The destination comes from swapping the old folder text in the file path for the
                // new folder text.
                File.Copy(file, file.Replace(path, newpath), true);
            }
        }
        return newUserHit;
    }

    /// <summary>
    /// Resolves both paths to full form and tests the prefix, ignoring case. The root gets a
    /// trailing separator so a sibling such as xmlfiles2 does not pass as inside xmlfiles;
    /// xmlfiles/5/../../x resolves outside the root and fails.
    /// </summary>
    private static bool IsInsideFolder(string folder, string target)
    {
        string root = Path.GetFullPath(folder);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root += Path.DirectorySeparatorChar;
        }
        string full = Path.GetFullPath(target);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    public string GetAirlineCode(string airlineCode)
    {
        return airCode = airlineCode;
    }

    public string GetAirportName(string SearchCode)
    {      
        return airportCode = SearchCode;
    
    }

    /// <summary>
    /// Reads the site's siteConfig.xml, keeps GDS rows whose Type matches, and returns the
    /// SearchString column of the first one. It returns an empty string when nothing matches or
    /// anything throws, such as a missing file, table or column, and logs the stack trace in the
    /// throwing case.
    /// </summary>
    public string GetWebSiteApiCredential(string SearchString, string Type,string  websiteid)
    {
        try
        {
            DataSet ds = new DataSet();
            string strPath = "SiteConfig/" + websiteid;
            string configFolder = ConfigurationManager.AppSettings["path"].ToString() + "SiteConfig/";
            string configFile = ConfigurationManager.AppSettings["path"].ToString() + strPath + "/siteConfig.xml";
            if (!IsInsideFolder(configFolder, configFile))
            {
                throw new ArgumentException("Invalid website identifier.");
            }
            ds.ReadXml(configFile);
            var GDSData = from s in ds.Tables["GDS"].AsEnumerable()
                          where s.Field<string>("Type") == Type
                          select s;

            if (GDSData.Any())
            {
                dtSiteDetails = GDSData.CopyToDataTable();
                if (dtSiteDetails.Rows.Count > 0)
                {
                    SelectString = dtSiteDetails.Rows[0][SearchString].ToString();
                }
                else
                {
                    SelectString = "";
                }
            }
            else
            {
                SelectString = "";
            }
        }
        catch (Exception ex)
        {
            SelectString = "";
            exceptionHandler.WriteAPIError(ex.StackTrace);
        }
        return SelectString;
    }
    /// <summary>
    /// On malformed XML the message goes to the console and the InnerXml of the document as loaded
    /// is returned; other load errors propagate.
    /// </summary>
    public string GetXmlString(string strFile)
    {
        XmlDocument doc = new XmlDocument();
        try
        {
            doc.Load(strFile);
        }
        catch (XmlException xmlex)
        {
            Console.WriteLine(xmlex.Message);
        }
        return doc.InnerXml.ToString();
    }

    static RandomNumberGenerator random = RandomNumberGenerator.Create();
    /// <summary>
    /// Joins two 8-letter strings into 16 uppercase letters.
    /// </summary>
    public string GetRandomPassword()
    {
        string StrPass1 = RandomString(8);
        string StrPass2 = RandomString(8);
        string allPassword = StrPass1 + StrPass2;
        return allPassword;
    }

    public string RandomString(int size)
    {
        StringBuilder builder = new StringBuilder();
        char ch;
        byte[] buffer = new byte[4];
        for (int i = 0; i < size; i++)
        {
            random.GetBytes(buffer);
            // Four random bytes read as a uint, taken mod 26, plus 65 give 'A' to 'Z'; 27 gives 1,
            // then 66, which is 'B'.
            ch = Convert.ToChar((int)(BitConverter.ToUInt32(buffer, 0) % 26) + 65);
            builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// UTF-8 bytes are encoded to Base64, so "Hi" becomes "SGk=".
    /// </summary>
    public string EncodeTo64(string toEncode)
    {
        byte[] toEncodeAsBytes
              = System.Text.Encoding.UTF8.GetBytes(toEncode);
        string returnValue
              = System.Convert.ToBase64String(toEncodeAsBytes);

        return returnValue;
    }

    private Database GetDatabaseReservationObject()
    {
        if (object.Equals(dataBaseReservation, null))
        {
            dataBaseReservation = new Database();
        }

        return dataBaseReservation;
    }
    private void Reset()
    {
        this.param = null;
    }
    /// <summary>
    /// Runs the journey-time procedure with type G and the markup's route and account; returns the
    /// table or, after logging, null.
    /// </summary>
    public DataTable GetDurationTime(Markup siteMaster)
    {
        try
        {
            // The return value is ignored because the call also sets the dataBaseReservation field
            // used below.
            GetDatabaseReservationObject();  

                param = new SqlParameter[4];
                param[0] = this.dataBaseReservation.MakeInParameter("@Type", SqlDbType.Char, 1, "G");
                param[1] = this.dataBaseReservation.MakeInParameter("@destination", SqlDbType.NVarChar, 30, siteMaster.destination);
                param[2] = this.dataBaseReservation.MakeInParameter("@origin", SqlDbType.NVarChar, 30, siteMaster.origin);
                param[3] = this.dataBaseReservation.MakeInParameter("@AccountNo", SqlDbType.NVarChar, 30, siteMaster.AccountNo);
                this.dataBaseReservation.RunProcedure("USP_InsertUpdateDeleteJourney_Time", this.param, out datatable);
       
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteDBError(ex.StackTrace);
            datatable = null;
        }
        finally
        {
            this.Reset();
        }
        // On failure this returns null.
        return datatable; 
    }


    /// <summary>
    /// Looks up special airlines for a 3-character city code and website with type C; the return
    /// inside try still runs Reset in finally.
    /// </summary>
    public DataTable GetSpecialAirlineByCity(string CityCode, string websiteId)
    {
        try
        {
            GetDatabaseReservationObject();
                param = new SqlParameter[3];
                param[0] = this.dataBaseReservation.MakeInParameter("@SpecialDestination", SqlDbType.Char, 3, CityCode);
                param[1] = this.dataBaseReservation.MakeInParameter("@websiteId", SqlDbType.NVarChar, 50, websiteId);
                param[2] = this.dataBaseReservation.MakeInParameter("@type", SqlDbType.NVarChar, 2, "C");
                this.dataBaseReservation.RunProcedure("sp_SpecialAirline", this.param,out datatable);
                return datatable;   
           
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteDBError(ex.StackTrace);
            datatable = null;
        }
        finally
        {
            this.Reset();
        }      
        // Reached only after the catch, so this returns null.
        return datatable;         
    } 
}
