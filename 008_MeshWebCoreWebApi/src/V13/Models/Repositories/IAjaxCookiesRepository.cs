/*
 * Declares a single lookup of the AjaxCookie stored for a user id.
 */
using MeshServersCommon.code.DB;
using System;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAjaxCookiesRepository
    {
        AjaxCookie GetAjaxCookie(Guid userId);
    }
}
