-- Stand-in for SQL Server: the T-SQL built-ins that the program's SQL calls and PostgreSQL lacks.
create or replace function len(s text) returns int language sql immutable as $$ select length(rtrim(s)) $$;
create or replace function charindex(find text, s text) returns int language sql immutable as $$ select strpos(s, find) $$;
