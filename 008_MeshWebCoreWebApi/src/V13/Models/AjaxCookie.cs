/*
 * Holds a cookie value of at most 16 characters and its expiry time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V13.Models
{
    public class AjaxCookie
    {
        [MaxLength(16)]
        public string cookie { get; set; }

        public DateTime expireTime { get; set; }
    }
}
