/*
 * Looks up link records through stored procedures and builds the public URLs that point to them.
 * Single links, the paged list, info rows, topic links, tag lookups and temporary versions each go
 * to one procedure. Some methods use Dapper on a connection from Database.CreateConnection, and
 * others use the DbAccess wrapper. The URL helpers form a chain: GenerateLink fills the template
 * from LinkFormat, LinkFormat takes its base from GetLinkBaseUrl, and GetLinkBaseUrl merges the
 * mandator's host, protocol and external URL with a request directory through combineUrls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using Dapper;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core;
using Veldabex.BizObjects.Linker;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects
{
	/// <summary>
	/// Holds no fields; every method that touches the database opens and releases its own
	/// connection.
	/// </summary>
	public class BOLinks : ILinkData
	{
		/// <summary>
		/// Returns the link identified by the given id.
		/// </summary>
		public LinkModel GetLink(Guid id, IAppUser appUser)
		{
			using (var conn = Database.CreateConnection())
			{
				conn.Open();
				// Returns only the first row, or null when the procedure finds none; deleted links
				// are included only for users holding the named function.
				return conn.QueryFirstOrDefault<LinkModel>(
					"sp_GetLinksWithUser",
					new
					{
						id,
						userId = appUser.UserId,
						withDeleted = appUser.HasFunction(Function.SysAdmin_LmsContentManagement_EducationalOfferPlanning),
					},
					commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure
				);
			}
		}

		public LinkModel GetLinkWithoutPermissionCheck(Guid id, IAppUser appUser)
		{
			using (var conn = Database.CreateConnection())
			{
				conn.Open();
				// Unlike GetLink, the user's functions are not checked and withDeleted is always
				// sent as true, so deleted links come back as well.
				return conn.QueryFirstOrDefault<LinkModel>(
					"sp_GetLinksWithUser",
					new
					{
						id,
						userId = appUser.UserId,
						withDeleted = true,
					},
					commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure
				);
			}
		}

		/// <summary>
		/// Returns the information of a link.
		/// </summary>
		public static DataRow GetInfoDetails(Guid itemId)
		{
			var param = new List<SqlParameter>();
			param.Add(new SqlParameter("@item_id", itemId));
			var dbAcc = new DbAccess();
			try
			{
				dbAcc.GetDataSetRows(out DataSet ds, "sp_GetItemInfoLink", param);
				// Returns null when the procedure yields no table or an empty one; the finally
				// closes the connection on every path, exceptions included.
				if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
					return ds.Tables[0].Rows[0];
			}
			finally
			{
				dbAcc.CloseConnection();
			}
			return null;
		}

		public static readonly string ProtocolSeparator = "://";
		public DataTable GetLinks(IAppUser appUser, string searchText, string lastImportedBy, SortSpec sortOrder, int recordsPerPage, int pageIndex, out int totalRecords)
		{
			// Item1 and Item2 of the split are sent as the first-name and last-name search
			// patterns.
			var searchPattern = DbUtil.SplitSeachPattern(lastImportedBy, true);

			var param = new DynamicParameters(new
			{
				titleSearch = searchText,
				modifiedByFirstnameSearch = searchPattern.Item1,
				modifiedByLastnameSearch = searchPattern.Item2,
				sortOrder,
				pageIndex,
				recordsPerPage,
				userId = appUser.UserId,
				withDeleted = appUser.HasFunction(Function.SysAdmin_LmsContentManagement_EducationalOfferPlanning),
			});
			const string paramName = "@RecordsInDatabase";
			param.Add(paramName, dbType: DbType.Int32, direction: ParameterDirection.Output);
			using (var dbCon = Database.CreateConnection())
			{
				dbCon.Open();

				var linksTable = new DataTable();

				linksTable.Load(dbCon.ExecuteReader("sp_GetLinksWithUser", param, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure));

				// Read only after Load has consumed the rows, because SQL Server delivers output
				// parameter values after the result set.
				totalRecords = param.Get<int>(paramName);

				return linksTable;
			}
		}
		public LinkModel GetLink(Guid id, int version, IAppUser appUser)
		{
			using (var conn = Database.CreateConnection())
			{
				conn.Open();
				// Same procedure as the two-argument overload, but the extra version parameter
				// asks for that specific version.
				return conn.QueryFirstOrDefault<LinkModel>(
					"sp_GetLinksWithUser",
					new
					{
						id,
						userId = appUser.UserId,
						withDeleted = appUser.HasFunction(Function.SysAdmin_LmsContentManagement_EducationalOfferPlanning),
						version,
					},
					commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure
				);
			}
		}

		public Result<Core.DTO.Link> CreateTempVersion(Core.DTO.Link link)
		{
			var storedProcName = "sp_CreateLinkTempVersion";
			// InputOutput sends the link's current version and receives the version number the
			// procedure reports back.
			var sqlParameterVersion = new SqlParameter
			{
				ParameterName = "version",
				SqlDbType = SqlDbType.Int,
				Value = link.Version,
				Direction = ParameterDirection.InputOutput,
			};
			var parameters = new List<SqlParameter>
				{
					new SqlParameter
					{
						ParameterName = "id",
						SqlDbType = SqlDbType.UniqueIdentifier,
						Value = link.Id,
					},
					new SqlParameter
					{
						ParameterName = "mandator_id",
						SqlDbType = SqlDbType.UniqueIdentifier,
						Value = link.MandatorId,
					},
					new SqlParameter
					{
						ParameterName = "category_id",
						SqlDbType = SqlDbType.UniqueIdentifier,
						Value = link.CategoryId,
					},
					new SqlParameter
					{
						ParameterName = "url",
						SqlDbType = SqlDbType.NVarChar,
						Value = link.Url,
					},
					sqlParameterVersion,
				};

			using (var dbA = new DbAccess())
			{
				int retVal;
				try
				{
					retVal = dbA.Execute(storedProcName, parameters);
				}
				catch (SqlException)
				{
					// The SqlException itself is swallowed; callers get only a Fail result naming
					// the procedure.
					return Result.Fail<Core.DTO.Link>(string.Format("SqlException occurred calling {0}, check the log for details.", storedProcName));
				}

				// Any non-zero return value also becomes a Fail, and link.Version is left
				// untouched.
				if (retVal != 0)
				{
					return Result.Fail<Core.DTO.Link>(string.Format("Call to {0} failed with return value {1}", storedProcName, retVal));
				}
			}
			// When the procedure returns DBNull, link.Version keeps the value that was sent in.
			if (sqlParameterVersion != null && sqlParameterVersion.Value != DBNull.Value)
			{
				link.Version = int.Parse(sqlParameterVersion.Value.ToString());
			}

			return Result.Ok(link);
		}

		public bool RemoveTempVersion(Guid id, int version)
		{
			// Deletes the temporary version from tblLinks, matching on the id column and the given
			// version number.
			var drResult = DbVersionData.DeleteTempVersion(id, version, "tblLinks", "id");
			return drResult.Success;
		}

		public static DataTable SelectTopicLinks(Guid category_id, Guid mandator_id)
		{
			var parameters = new List<SqlParameter>();

			// An empty guid is not sent at all, so no filter value reaches the procedure for that
			// argument.
			if (!category_id.Equals(Guid.Empty))
			{
				parameters.Add(new SqlParameter("@category_id", category_id));
			}

			if (!mandator_id.Equals(Guid.Empty))
			{
				parameters.Add(new SqlParameter("@mandator_id", mandator_id));
			}

			using (var dbA = new DbAccess())
			{
				DataSet ds;
				var retVal = dbA.GetDataSetRows(out ds, "sp_GetTopicLinks", parameters);

				if (retVal != 0)
				{
					// A non-zero return throws, and a result without tables returns null instead
					// of an empty table.
					throw new Exception("sp_GetTopicLinks returned " + retVal);
				}

				if (ds.Tables.Count == 0)
				{
					return null;
				}

				return ds.Tables[0];
			}
		}
		
		
		/// <summary>
		/// Dapper passes this enum to the procedure as its integer value: Undef is -1, TitleAsc is
		/// 0, and TitleForLearnersAdminDesc is 13, so reordering members changes the sort that is
		/// requested.
		/// </summary>
		[Serializable]
		public enum SortSpec
		{
			Undef = -1,
			TitleAsc,
			TitleDesc,
			TitleForLearnersAsc,
			TitleForLearnersDesc,
			CreatedByAsc,
			CreatedByDesc,
			ModifiedByAsc,
			ModifiedByDesc,
			CreatedDateAsc,
			CreatedDateDesc,
			ModifiedDateAsc,
			ModifiedDateDesc,
			TitleForLearnersAdminAsc,
			TitleForLearnersAdminDesc,
		}
		
				public static string LinkFormat(Mandator mandator, string requestVirtualDirectory, string userUrl)
		{
			var linkBaseUrl = GetLinkBaseUrl(mandator, requestVirtualDirectory, userUrl);

			// The angle-bracket tokens are literal placeholders that GenerateLink replaces.
			return string.Format("{0}default.aspx?linkTag=<linkTag>&mandator_id=<mandatorId>&infoMode=<infoMode>",
				linkBaseUrl);
		}

		public static string GenerateLink(string linkTag, Mandator mandator, string requestVirtualDirectory, string userUrl, bool isInfoLink)
		{

			// The tag is URL-encoded, so a tag "a b" becomes "a+b"; the mandator id and infoMode
			// flag are inserted as they are.
			var link = LinkFormat(mandator, requestVirtualDirectory, userUrl)
				.Replace("<linkTag>", WebUtility.UrlEncode(linkTag))
				.Replace("<mandatorId>", mandator.Id.ToString())
				.Replace("<infoMode>", isInfoLink ? "1" : "0");

			if (!isInfoLink)
			{
				// For a normal link everything from "&infoMode=" onward is cut, so the URL ends
				// with the mandator id.
				link = link.Substring(0, link.IndexOf("&infoMode=", StringComparison.Ordinal));
			}
			
			return link;
		}

		/// <summary>
		/// Returns link base URL without filename. Filename is added later. VM is added only if it wasn't included in mandator base URL.
		/// </summary>
		public static string GetLinkBaseUrl (Mandator mandator, string requestVirtualDirectory, string userUrl = null)
		{
			return GetLinkBaseUrl(mandator.Host, mandator.ProtocolAfterLogin, mandator.BaseExternalUrl, userUrl, requestVirtualDirectory, mandator.IgnoreLinkHost);
		}

		/// <summary>
		/// Returns link base URL without filename. Filename is added later. VM is added only if it wasn't included in mandator base URL.
		/// </summary>
		public static string GetLinkBaseUrl (string mandatorHost, string protocolAfterLogin, string baseExternalUrl, string userUrl, string requestVirtualDirectory, bool ignoreHost = false)
		{
			// Without a host to use and without an external URL, a site-relative root is returned.
			if (ignoreHost && string.IsNullOrEmpty(baseExternalUrl)) return "/";
			// A userUrl is merged into both candidates; if it carries its own scheme it replaces
			// them entirely.
			baseExternalUrl = combineUrls(baseExternalUrl, userUrl);
			requestVirtualDirectory = combineUrls(requestVirtualDirectory, userUrl);
			var protocol = "http";
			var host = string.Empty;
			string virtualDirectory = null;
			// The scheme position is measured on the combined URL before any slash trimming below.
			int protocolIndexOf = string.IsNullOrEmpty(baseExternalUrl) ? -1 : baseExternalUrl.IndexOf(ProtocolSeparator, StringComparison.Ordinal);
			// protocolAfterLogin wins over the scheme in baseExternalUrl, and "http" is used only
			// when neither supplies one.
			if (!string.IsNullOrEmpty(protocolAfterLogin))
			{
				protocol = protocolAfterLogin;
			}
			else if (baseExternalUrl != null && protocolIndexOf > 0)
			{
				protocol = baseExternalUrl.Substring(0, protocolIndexOf);
			}
			if (!string.IsNullOrEmpty(mandatorHost) && !ignoreHost)
			{
				host = mandatorHost.Trim('/');
			}
			else if (!string.IsNullOrEmpty(baseExternalUrl))
			{
				baseExternalUrl = baseExternalUrl.Trim('/') + "/";
				if (protocolIndexOf > -1)
				{
					return protocol + baseExternalUrl.Substring(protocolIndexOf);
				}
				return protocol + ProtocolSeparator + baseExternalUrl;
			}
			if (!string.IsNullOrEmpty(mandatorHost) && !ignoreHost)
			{
				if (string.IsNullOrEmpty(requestVirtualDirectory))
				{
					if (!string.IsNullOrEmpty(baseExternalUrl))
					{
						// Uri requires an absolute URL here and throws UriFormatException
						// otherwise; a root path "/" trims to an empty directory.
						virtualDirectory = new Uri(baseExternalUrl).AbsolutePath.TrimEnd('/');
					}
				}
				else
				{
					// A request directory that is already a full URL is kept; otherwise it gains a
					// leading slash and loses its trailing one, so "app/" becomes "/app".
					virtualDirectory = requestVirtualDirectory.StartsWith(protocol + ProtocolSeparator)
						? requestVirtualDirectory
						: string.Format(CultureInfo.InvariantCulture, "{0}{1}",
							requestVirtualDirectory.StartsWith("/") ? string.Empty : "/",
							requestVirtualDirectory.TrimEnd('/'));
				}
			}

			if (!string.IsNullOrEmpty(host))
			{
				if (virtualDirectory == null|| !virtualDirectory.StartsWith(protocol + ProtocolSeparator))
				{
					return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}/", protocol, ProtocolSeparator, host,
						virtualDirectory ?? string.Empty);
				}
			}

			if (!string.IsNullOrEmpty(virtualDirectory) && !virtualDirectory.EndsWith("/"))
			{
				virtualDirectory += "/";
			}

			// Reached when there is no host, where the directory is still null and "/" results, or
			// when the directory was a full URL, now ending in "/".
			return virtualDirectory ?? "/";
		}

		public static bool TryGetLinkDetailsByTag(String tag, Guid mandatorId, int userId, bool isMultiMandator, out LinkDetails linkDetails)
		{
			linkDetails = null;
			var dbA = new DbAccess();
			try
			{
				DataSet ds = dbA.GetDataSetRows("sp_GetLinkDetailsByTag", new List<SqlParameter>{new SqlParameter("@tag", SqlDbType.NVarChar, 256){Value = tag}, new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier){Value = mandatorId}, new SqlParameter("@userId", SqlDbType.Int){Value = userId}, new SqlParameter("@isMultiMandator", SqlDbType.Bit){Value = isMultiMandator}});
				// Anything other than exactly one table with exactly one row yields false, with
				// linkDetails left null.
				if (ds == null || ds.Tables.Count != 1 || ds.Tables[0].Rows.Count != 1)
					return false;
				DataRow dataRow = ds.Tables[0].Rows[0];
				// DataRow.Field throws on DBNull for these non-nullable types, and the type id is
				// cast to the enum without a range check.
				linkDetails = new LinkDetails
				{
					IsAccessible = dataRow.Field<bool>("isAccessible"),
					LinkedObjectId = dataRow.Field<Guid>("id"),
					LinkedObjectType = (LinkedObjectType)dataRow.Field<int>("linkedObjectTypeId"),
					IsLinkGenerated = dataRow.Field<bool>("IsLinkGenerated"),
					IsInfoLinkGenerated = dataRow.Field<bool>("IsInfoLinkGenerated"),
					IsEduCatalogItemAndUnassigned = dataRow.Field<bool>("isEduCatalogItemAndUnassigned")
				};
				return true;
			}
			finally
			{
				dbA.CloseConnection();
			}
		}

		private static string combineUrls (string baseUrl, string url)
		{
			if (string.IsNullOrEmpty(url)) return baseUrl;
			if (string.IsNullOrEmpty(baseUrl) || url.IndexOf(ProtocolSeparator, StringComparison.Ordinal) > -1) return url;
			int protocolIndex = baseUrl.IndexOf(ProtocolSeparator, StringComparison.Ordinal);
			// Finds the first slash after the scheme, where the base's path begins, or the first
			// slash at all when there is no scheme.
			int virtualDirPos = baseUrl.IndexOf("/", (protocolIndex > -1) ? (protocolIndex + ProtocolSeparator.Length) : 0, StringComparison.Ordinal);
			if (url.IndexOf("/") == 0) url = url.Substring(1);
			// When the base has no path slash, a base with a scheme keeps its host and gains a
			// slash; otherwise virtualDirPos is -1 and this cuts the base to an empty string,
			// leaving url alone.
			if (virtualDirPos < 0 && protocolIndex > -1) baseUrl += "/";
			else if (virtualDirPos < baseUrl.Length - 1) baseUrl = baseUrl.Substring(0, virtualDirPos + 1);
			return baseUrl + url;
		}
	}
}
