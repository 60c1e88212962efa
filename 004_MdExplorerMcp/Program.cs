// The MCP server's start: completed by [mcp].
return 0;
