/*
 * Checks JsonConfig parsing: a default config survives a round trip through its text, BaseUrl
 * gains a trailing slash or falls back to the default, and the proxy counts as set when a server
 * or port is given.
 */
using SelroTor;
using Xunit;

namespace SelroTor.Tests
{
    public class JsonConfigTests
    {
        [Fact]
        public void DefaultConfigReadsBackWithDefaultSiteAndNoProxy()
        {
            // Serialising the default config and parsing it back must keep the default site.
            var cfg = new JsonConfig(new JsonConfig().ToString());

            Assert.Equal(JsonConfig.DefaultUrl, cfg.BaseUrl());
            Assert.False(cfg.IsProxy());
        }

        [Fact]
        public void BaseUrlEndsWithSlashAndFallsBackToDefault()
        {
            Assert.Equal("http://site.example/MAJ/", new JsonConfig("{\"UrlSite\":\"http://site.example/MAJ\"}").BaseUrl());
            // A whitespace-only UrlSite counts as missing.
            Assert.Equal(JsonConfig.DefaultUrl, new JsonConfig("{\"UrlSite\":\" \"}").BaseUrl());
        }

        [Fact]
        public void ProxyIsUsedWhenServerOrPortIsSet()
        {
            // An explicit null proxy means no proxy.
            Assert.False(new JsonConfig("{\"UrlSite\":\"http://site.example/\",\"Proxy\":null}").IsProxy());
            Assert.True(new JsonConfig("{\"Proxy\":{\"Server\":\"proxy.example\"}}").IsProxy());
            Assert.True(new JsonConfig("{\"Proxy\":{\"Port\":3128}}").IsProxy());
        }
    }
}
