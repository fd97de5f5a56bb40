-- SQL Server stand-in: SQL Server's catalog as views, functions and procedures in schema sys, over
-- PostgreSQL's own catalog. Installed into template1, so every database made after has it.
create schema if not exists dbo;
create schema sys;
create extension citext schema sys;
set search_path = dbo, sys;
create operator sys.+ (leftarg = text, rightarg = text, function = textcat);

create function sys.database_id(d name, o oid) returns int language sql stable
as $$ select case d when 'master' then 1 when 'msdb' then 4 else o::int end $$;
create view sys.databases as
  select datname::citext as name, sys.database_id(datname, oid) as database_id from pg_database
  where not datistemplate and datname <> 'postgres';
create function sys.db_name(id int) returns citext language sql stable
as $$ select name from sys.databases where database_id = id $$;
create view sys.sysprocesses as
  select pid as spid, sys.database_id(datname, datid) as dbid from pg_stat_activity where datname is not null;

create view sys.objects as
  select c.relname::citext as name, c.oid::int as object_id, 0 as parent_object_id,
         (case c.relkind when 'v' then 'V' else 'U' end)::citext as type
  from pg_class c where c.relnamespace = 'dbo'::regnamespace and c.relkind in ('r', 'p', 'v')
  union all
  select k.conname::citext, k.oid::int, k.conrelid::int,
         (case k.contype when 'p' then 'PK' when 'f' then 'F' else 'UQ' end)::citext
  from pg_constraint k where k.connamespace = 'dbo'::regnamespace and k.contype in ('p', 'f', 'u')
  union all
  select t.tgname::citext, t.oid::int, t.tgrelid::int, 'TR'::citext
  from pg_trigger t join pg_class c on c.oid = t.tgrelid
  where c.relnamespace = 'dbo'::regnamespace and not t.tgisinternal;
create view sys.tables as select * from sys.objects where type = 'U';
create view sys.views as select * from sys.objects where type = 'V';
create view sys.sysobjects as select name, object_id as id, type as xtype from sys.objects;

-- a name may come as 'db.dbo.t' or '[t]': the last part names the object in dbo
create function sys.object_id(n text) returns int language sql stable as $$
  select object_id from sys.objects where name = trim(both '[]' from regexp_replace(n, '^.*\.', ''))::citext
  order by parent_object_id limit 1 $$;
create function sys.object_name(id int) returns citext language sql stable
as $$ select name from sys.objects where object_id = id $$;
-- PostgreSQL keeps the tables under a view from being dropped or changed: every view is schema-bound
create function sys.objectproperty(id int, p text) returns int language sql stable as $$
  select case when lower(p) = 'isschemabound' then (type = 'V')::int end from sys.objects where object_id = id $$;

create view sys.types as select oid::int as user_type_id, typname::citext as name from pg_type;
create view sys.columns as
  select a.attrelid::int as object_id, a.attname::citext as name, a.attnum::int as column_id,
         a.atttypid::int as user_type_id,
         (case when a.attlen > 0 then a.attlen when a.atttypmod > 4 then a.atttypmod - 4 else -1 end)::int as max_length,
         (not a.attnotnull)::int as is_nullable, (a.attidentity <> '')::int as is_identity,
         (a.attgenerated <> '')::int as is_computed
  from pg_attribute a join sys.objects o on o.object_id = a.attrelid::int and o.parent_object_id = 0
  where a.attnum > 0 and not a.attisdropped;
create view sys.indexes as
  select i.indrelid::int as object_id, (row_number() over (partition by i.indrelid order by i.indisprimary desc, i.indexrelid))::int as index_id,
         c.relname::citext as name, (case when i.indisprimary then 'CLUSTERED' else 'NONCLUSTERED' end)::citext as type_desc
  from pg_index i join pg_class c on c.oid = i.indexrelid where c.relnamespace = 'dbo'::regnamespace;
create view sys.index_columns as
  select x.object_id, x.index_id, k.n::int as index_column_id, k.col::int as column_id
  from sys.indexes x join pg_index i on i.indexrelid = (select oid from pg_class where relname = x.name and relnamespace = 'dbo'::regnamespace),
  unnest(i.indkey) with ordinality k(col, n) where k.col > 0;
create view sys.foreign_keys as
  select name, object_id, parent_object_id, k.confrelid::int as referenced_object_id
  from sys.objects o join pg_constraint k on k.oid = o.object_id where o.type = 'F';
create view sys.foreign_key_columns as
  select k.oid::int as constraint_object_id, k.conrelid::int as parent_object_id, c.parent_column_id::int,
         k.confrelid::int as referenced_object_id, c.referenced_column_id::int
  from pg_constraint k, unnest(k.conkey, k.confkey) c(parent_column_id, referenced_column_id)
  where k.contype = 'f' and k.connamespace = 'dbo'::regnamespace;
create view sys.triggers as
  select o.name, o.object_id, o.parent_object_id as parent_id, (t.tgenabled = 'D')::int as is_disabled
  from sys.objects o join pg_trigger t on t.oid = o.object_id where o.type = 'TR';
create view sys.sql_dependencies as
  select distinct r.ev_class::int as object_id, d.refobjid::int as referenced_major_id
  from pg_rewrite r join pg_depend d on d.classid = 'pg_rewrite'::regclass and d.objid = r.oid
  where d.refclassid = 'pg_class'::regclass and d.refobjid <> r.ev_class
    and r.ev_class::int in (select object_id from sys.views);

create function sys.isnull(a anycompatible, b anycompatible) returns anycompatible language sql immutable
as $$ select coalesce(a, b) $$;
create function sys.getdate() returns timestamp language sql volatile as $$ select clock_timestamp()::timestamp $$;
create function sys.datediff(unit text, a timestamp, b timestamp) returns bigint language sql immutable as $$
  select floor(extract(epoch from b - a) * case lower(unit) when 'ms' then 1000 when 'ss' then 1 when 'mi' then 1.0 / 60
    when 'hh' then 1.0 / 3600 when 'dd' then 1.0 / 86400 end)::bigint $$;

create function sys.sp_helptext(n text) returns table("Text" text) language sql stable as $$
  select 'create view ' || n || ' as' union all
  select regexp_split_to_table(pg_get_viewdef(sys.object_id(n)::oid), E'\n') $$;
create function sys.sp_pkeys(n text) returns table("TABLE_QUALIFIER" citext, "TABLE_OWNER" citext, "TABLE_NAME" citext,
    "COLUMN_NAME" citext, "KEY_SEQ" int, "PK_NAME" citext) language sql stable as $$
  select current_database()::citext, 'dbo'::citext, o.name, c.name, x.index_column_id, k.name
  from sys.objects o join sys.objects k on k.parent_object_id = o.object_id and k.type = 'PK'
  join sys.indexes i on i.object_id = o.object_id and i.name = k.name
  join sys.index_columns x on x.object_id = i.object_id and x.index_id = i.index_id
  join sys.columns c on c.object_id = o.object_id and c.column_id = x.column_id
  where o.object_id = sys.object_id(n) order by x.index_column_id $$;
-- PostgreSQL does not record when an object was made: Created_datetime is null
create function sys.sp_help(n text) returns table("Name" citext, "Owner" citext, "Type" citext, "Created_datetime" timestamp)
language sql stable as $$
  select name, 'dbo'::citext, (case type when 'V' then 'view' else 'user table' end)::citext, null::timestamp
  from sys.objects where object_id = sys.object_id(n) $$;
-- PostgreSQL's views can't go stale: validating one runs it once
create procedure sys.sp_refreshview(n text) language plpgsql as $$
begin
  if not exists (select from sys.views where name = n::citext) then raise exception '''%'' is not a view.', n; end if;
  execute format('select * from dbo.%I', lower(n));
end $$;
create procedure sys.dbcc_checkident(n text, v bigint) language plpgsql as $$
declare s text;
begin
  select pg_get_serial_sequence('dbo.' || o.name, c.name) into s from sys.objects o join sys.columns c
    on c.object_id = o.object_id and c.is_identity = 1 where o.object_id = sys.object_id(n);
  if v < 1 then execute format('alter sequence %s minvalue %s', s, v); end if;
  perform setval(s, v, pg_sequence_last_value(s) is not null);
end $$;
