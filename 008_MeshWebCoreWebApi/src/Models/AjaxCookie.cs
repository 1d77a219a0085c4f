/*
 * Cookie value capped at 16 characters by validation, together with its expiry time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class AjaxCookie
    {
        [MaxLength(16)]
        public string cookie { get; set; }
        public DateTime expireTime { get; set; }
    }
}
